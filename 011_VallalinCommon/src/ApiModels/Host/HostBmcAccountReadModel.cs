using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostBmcAccountReadModel
    {
        /// <summary>
        /// Unlike the write model, this one carries Active instead of a password.
        /// </summary>
        public int Id { get; set; }
        public string Login { get; set; }
        public BmcUserLevel UserLevel { get; set; }
        public bool Active { get; set; }
    }
}
