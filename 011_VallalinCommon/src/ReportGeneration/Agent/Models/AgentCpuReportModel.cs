/*
 * Report row for one CPU: model, core counts and default frequency, all as text.
 */
namespace Vallalin.Common.ReportGeneration.Agent.Models
{
    public class AgentCpuReportModel : BaseItemModel
    {
        public string Model { get; set; }

        public string PhysicalCoreCount { get; set; }

        public string LogicalCoreCount { get; set; }
        
        public string DefaultFrequency { get; set; }
    }
}
