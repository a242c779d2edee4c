using System.Collections.Generic;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.External
{
    /// <summary>
    /// A block of a device's data as the external API returns it.
    /// </summary>
    public class BlockBaseModel
    {
        public string BlockType { get; set; }
        public string BlockName { get; set; }
        public string BlockDescription { get; set; }
        public HostStatus Status { get; set; }
    }

    public class ObjectBlockModel : BlockBaseModel
    {
        public List<VariableModel> Variables { get; set; }
    }

    public class ListBlockModel : BlockBaseModel
    {
        public int Count { get; set; }
        public List<ListBlockItemModel> ListData { get; set; }
    }

    public class ListBlockItemModel
    {
        public HostStatus Status { get; set; }
        public int Index { get; set; }
        public string StringIndex { get; set; }
        public List<VariableModel> Variables { get; set; }
    }

    /// <summary>
    /// Thresholds of a sensor under its monitoring rule.
    /// </summary>
    public class RangeModel
    {
        public MonitoringRule Mode { get; set; }
        public double? WarningMin { get; set; }
        public double? WarningMax { get; set; }
        public double? CriticalMin { get; set; }
        public double? CriticalMax { get; set; }
    }
}
