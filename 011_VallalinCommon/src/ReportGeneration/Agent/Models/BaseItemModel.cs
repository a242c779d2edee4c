/*
 * Common fields for hardware rows: a caption and an optional index.
 */
namespace Vallalin.Common.ReportGeneration.Agent.Models
{
    public abstract class BaseItemModel
    {
        public string ItemCaption { get; set; }
        
        public int? Index { get; set; }
    }
}
