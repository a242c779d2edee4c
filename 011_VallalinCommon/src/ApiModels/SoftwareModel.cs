/*
 * Describes one software item by id, IP, name, version and display title, with a status taken from
 * the host status enum.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels
{
    public class SoftwareModel
    {
        public int Id { get; set; }

        public string Ip { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public HostStatus Status { get; set; }
        
        public string Title { get; set; }
    }
}
