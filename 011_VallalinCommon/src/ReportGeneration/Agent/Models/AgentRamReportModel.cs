/*
 * Report row for one RAM module: model, serial number, type, frequency and capacity, all as text.
 */
namespace Vallalin.Common.ReportGeneration.Agent.Models
{
    public class AgentRamReportModel : BaseItemModel
    {
        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string Type { get; set; }

        public string Frequency { get; set; }

        public string Capacity { get; set; }
    }
}
