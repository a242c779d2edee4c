/*
 * Wraps a list of disk descriptions, which stays null until assigned.
 */
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels
{
    public class DiskFullInfoModel
    {
        public IList<DiskModel> Disks { get; set; }
    }
}
