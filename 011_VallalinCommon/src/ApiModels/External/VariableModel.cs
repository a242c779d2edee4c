/*
 * Describes one variable with its value, status and ranges. It has no JsonProperty attributes, so
 * the serializer uses the C# property names.
 */
namespace Vallalin.Common.ApiModels.External
{
    public class VariableModel
    {
        public string Name { get; set; }
        public Enums.ValueType Type { get; set; }
        public Profile.VariableScope Scope{ get; set; }
        public string Description { get; set; }
        public string Units { get; set; }
        public object Value { get; set; }
        public Enums.HostStatus Status { get; set; }
        /// <summary>
        /// VarName, VarType, ScopeType, VarDescription and VarUnits are separate properties
        /// alongside Name, Type, Scope, Description and Units, and nothing keeps each pair equal.
        /// </summary>
        public string VarName { get; set; }
        public Enums.ValueType VarType { get; set; }
        public Profile.VariableScope ScopeType { get; set; }
        public string VarDescription { get; set; }
        public string VarUnits { get; set; }
        public RangeModel Ranges { get; set; }
    }
}
