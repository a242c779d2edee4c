/*
 * Value kinds 0 to 6, INTEGER through STRING_HOST_ATTRIBUTE. Other names are aliases, for example
 * Float and Single equal DOUBLE's 2.
 */
namespace Vallalin.Common.Enums;

public enum ValueType
{
    // ReSharper disable InconsistentNaming
    INTEGER,
    Int = INTEGER,
    Value = INTEGER,
    Целый = INTEGER,
    STRING,
    String = STRING,
    Text = STRING,
    DOUBLE,
    Float = DOUBLE,
    Single = DOUBLE,
    Вещественный = DOUBLE,
    Number,
    Numeric = Number,
    Bool,
    Boolean = Bool,
    Undefined,
    STRING_HOST_ATTRIBUTE
}
