namespace Vallalin.Common.Scripting;

/// <summary>
/// Evaluates a boolean script expression over the given variables.
/// </summary>
public interface IVallalinScriptEngine
{
    bool Evaluate(string code, IReadOnlyDictionary<string, object> variables);
}
