namespace Vallalin.Common.Profile;

/// <summary>
/// Variable types for variables built in code (not parsed from a profile); the texts are those of
/// the VariableInfo TYPE_ constants.
/// </summary>
public static class VariableBaseType
{
    public const string String = VariableInfo.TYPE_STRING;
}
