/*
 * Top-level report row for one agent. It holds captions, identity fields and OS and BIOS versions
 * as text, plus one list per hardware kind. AgentReportGenerator hides a kind's band when its list
 * is null or empty.
 */
using System.Collections.Generic;

namespace Vallalin.Common.ReportGeneration.Agent.Models
{
    public class AgentReportModel
    {
        public string MainParametersCaption { get; set; }

        public string WorkStation { get; set; }

        public string Ip { get; set; }

        public string Id { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string BiosVersion { get; set; }

        public string OsVersion { get; set; }
        
        public string CpusCaption { get; set; }
        
        public List<AgentCpuReportModel> CPUs { get; set; }

        public string GpusCaption { get; set; }

        public List<AgentGpuReportModel> GPUs { get; set; }

        public string RamsCaption { get; set; }
        
        /// <summary>
        /// TotalRamMemory is supplied as text, and nothing here sums it from RAMs.
        /// </summary>
        public string TotalRamMemory { get; set; }

        public List<AgentRamReportModel> RAMs { get; set; }

        public string HddsCaption { get; set; }
        
        public List<AgentHddReportModel> HDDs { get; set; }

        public string NetworskCaption { get; set; }
        
        public List<AgentNetworkReportModel> Networks { get; set; }
    }
}
