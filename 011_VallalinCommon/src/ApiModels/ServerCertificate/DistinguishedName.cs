namespace Vallalin.Common.ApiModels.ServerCertificate
{
    public class DistinguishedName
    {
        /// <summary>
        /// Only CN, O and OU; other name parts are not carried.
        /// </summary>
        public string CommonName { get; set; }
        public string Organization { get; set; }
        public string OrganizationUnit { get; set; }
    }
}
