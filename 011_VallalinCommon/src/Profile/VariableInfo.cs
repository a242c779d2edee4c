/*
 * One profile variable with its name, type, units, description, view and scope. Block links back
 * to the owning block, and Type is expected to be one of the TYPE constants.
 */
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Profile
{
    public class VariableInfo
    {
        public const string TYPE_STRING = "STRING";
        public const string TYPE_INTEGER = "INTEGER";
        public const string TYPE_DOUBLE = "DOUBLE";
        
        public JObject Json;
        public VariableBlockBase Block;

        public int? Id;
        public string Name;
        public string Type;
        public string Units;
        public string Description;
        public JObject View;

        public VariableScope Scope;

        /// <summary>
        /// Описание истоника значения для вычисляемой переменной - начиная с версии Core 1.2.0 (deprecated).
        /// </summary>
        public VariableSource Source;
    }
}
