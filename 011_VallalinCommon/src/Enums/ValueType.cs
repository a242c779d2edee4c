namespace Vallalin.Common.Enums;

/// <summary>
/// Tells how VariableModel.Value should be read.
/// </summary>
public enum ValueType
{
    // ReSharper disable InconsistentNaming
    INTEGER,
    STRING,
    DOUBLE
}
