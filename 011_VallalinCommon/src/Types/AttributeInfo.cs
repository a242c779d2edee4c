/*
 * Immutable name/value string pair; arguments are stored as given, null included.
 */
namespace Vallalin.Common.Types
{
    public class AttributeInfo
    {
        public string Name { get; }
        public string Value { get; }

        public AttributeInfo(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
