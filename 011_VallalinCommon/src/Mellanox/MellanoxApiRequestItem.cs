/*
 * A single request entry whose Name defaults to "get" and Type to "string".
 */
namespace Vallalin.Common.Mellanox
{
    public class MellanoxApiRequestItem
    {
        public string Value;
        public string Name = "get";
        public string Type = "string";
    }
}
