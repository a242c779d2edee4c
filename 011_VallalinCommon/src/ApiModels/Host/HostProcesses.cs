/*
 * Pairs a host Guid with that host's ProcessData list.
 */
using System;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostProcesses
    {
        public Guid Guid { get; set; }

        public ProcessData Processes { get; set; }
    }
}
