/*
 * Pairs one source host id, FromHostId, with a list of target host ids.
 */
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels
{
    public class CopySensorRangeModel
    {
        public int FromHostId { get; set; }
        
        public List<int> ToHostIds { get; set; }
    }
}
