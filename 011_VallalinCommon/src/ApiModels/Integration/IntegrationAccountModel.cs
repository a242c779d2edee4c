using System;

namespace Vallalin.Common.ApiModels.Integration
{
    public class IntegrationAccountModel
    {
        public int Id { get; set; }
        public Guid? Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// A count set on its own, not computed from HostIds.
        /// </summary>
        public int Devices { get; set; }
        public int[] HostIds { get; set; }
    }
}
