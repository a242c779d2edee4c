/*
 * Per-variable state: descriptive fields, the current value and status, and internal identifiers
 * including the tray-ref flag that the block extensions combine.
 */
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Enums;
using ValueType = Vallalin.Common.Enums.ValueType;
using Newtonsoft.Json.Linq;

namespace Vallalin.Inventory.Data.State
{
    public class VariableStateInfo
    {
        public string Name { get; set; }
        public string Units { get; set; }
        public ValueType Type { get; set; }
        public string Description { get; set; }
        
        public object Value { get; set; }
        public HostStatus Status { get; set; }
        
        public JObject View { get; set; }

        public VariableStateInfoInternal Internal { get; set; }

        /// <summary>
        /// A null value gives "null". String values are cast, so a non-string object throws
        /// InvalidCastException. Int and Float use ToString, and every other type gives an empty
        /// string.
        /// </summary>
        public string GetStringValue() => Value is null ? "null" : Type switch
        {
            ValueType.String => (string)Value,
            ValueType.Int or ValueType.Float => Value is null ? "null" : Value.ToString(),
            _ => "",
        };
    }

    public class VariableStateInfoInternal
    {
        public Nature Nature { get; set; }

        public int? Id { get; set; }
        public long? ParameterId { get; set; }
        public bool? IsValidTrayRef { get; set; }

        public VariableScope Scope { get; set; }
    }
}
