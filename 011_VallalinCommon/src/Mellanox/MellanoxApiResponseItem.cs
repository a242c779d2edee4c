/*
 * A single response entry carrying a name, type and value as plain strings.
 */
namespace Vallalin.Common.Mellanox
{
    public class MellanoxApiResponseItem
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
