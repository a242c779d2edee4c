using System.Collections.Generic;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostBmcAccountsModel
    {
        /// <summary>
        /// Read-only list: holders of the model cannot add or remove accounts through it.
        /// </summary>
        public IReadOnlyList<HostBmcAccountReadModel> Accounts { get; set; }
        public int? Channel { get; set; }
    }
}
