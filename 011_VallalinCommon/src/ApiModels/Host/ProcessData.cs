/*
 * Wraps a list of ProcessInfo entries; Items has no default and may be null.
 */
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels.Host
{
    public class ProcessData
    {
        public IList<ProcessInfo> Items { get; set; }
    }
}
