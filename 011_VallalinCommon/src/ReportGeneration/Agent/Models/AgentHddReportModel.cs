/*
 * Report row for one disk: model, serial number, capacity and type as text.
 */
namespace Vallalin.Common.ReportGeneration.Agent.Models
{
    public class AgentHddReportModel : BaseItemModel
    {
        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string Capacity { get; set; }

        public string Type { get; set; }
    }
}
