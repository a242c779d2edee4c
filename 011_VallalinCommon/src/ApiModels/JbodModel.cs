/*
 * Describes one JBOD enclosure: id, tray reference, optional rack position, descriptive text
 * fields, and a status that reuses the host status enum.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels
{
    public class JbodModel
    {
        public int Id { get; set; }

        public string TrayRef { get; set; }

        /// <summary>
        /// Nullable, so an enclosure with no rack position holds null rather than zero.
        /// </summary>
        public long? PositionInRack { get; set; }

        public string Description { get; set; }

        public string SerialNumber { get; set; }

        public string Model { get; set; }

        public string Profile { get; set; }

        public string Rack { get; set; }

        public string Name { get; set; }
        
        public HostStatus Status { get; set; }
    }
}
