/*
 * Report row for one GPU: model and serial number as text.
 */
namespace Vallalin.Common.ReportGeneration.Agent.Models
{
    public class AgentGpuReportModel : BaseItemModel
    {
        public string Model { get; set; }

        public string SerialNumber { get; set; }
    }
}
