/*
 * Report row for one network entry, holding only its name.
 */
namespace Vallalin.Common.ReportGeneration.Agent.Models
{
    public class AgentNetworkReportModel : BaseItemModel
    {
        public string Name { get; set; }
    }
}
