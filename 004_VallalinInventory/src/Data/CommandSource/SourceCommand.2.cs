/*
 * Holds one parsed source: real and stub command text, how output is read, and an optional list
 * index and key or condition string.
 */
namespace Vallalin.Inventory.Data.CommandSource; 
public class SourceCommand
{
    public string CommandText { get; set; }

    public string StubCommandText { get; set; }

    public int? ArrayIndex { get; set; }

    public CommandResultType ResultType { get; set; }

    public string? ResultParamName { get; set; }

    public static SourceCommand CreateSourceCommand(CommandResultType type, string commandText)
    {
        return new SourceCommand {CommandText = commandText, ResultType = type};
    }
}
