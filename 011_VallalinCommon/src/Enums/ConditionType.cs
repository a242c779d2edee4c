namespace Vallalin.Common.Enums;

/// <summary>
/// How checking rules combine: All (And) needs every rule, Any needs one.
/// </summary>
public enum ConditionType
{
    Any,
    All,
    And = All
}
