using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Host
{
    public class MoveToAnotherRackModel
    {
        /// <summary>
        /// Required, unlike the position fields, which may stay null.
        /// </summary>
        public long RackId { get; set; }
        public long? PositionInRack { get; set; }
        public PositionInUnit? PositionInUnit { get; set; }
    }
}
