using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostBmcAccountWriteModel
    {
        public int Id { get; set; }
        public string Login { get; set; }
        /// <summary>
        /// Same fields as the read model plus Password, without Active.
        /// </summary>
        public string Password { get; set; }
        public BmcUserLevel UserLevel { get; set; }
    }
}
