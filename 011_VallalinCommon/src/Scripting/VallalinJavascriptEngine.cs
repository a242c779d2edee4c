/*
 * Evaluates a JavaScript boolean expression with the Jurassic engine. Each call uses a fresh
 * engine and sets every dictionary entry as a global. A JavaScriptException yields false, and any
 * other exception propagates.
 */
using Jurassic;

namespace Vallalin.Common.Scripting;

public class VallalinJavascriptEngine : IVallalinScriptEngine
{
    public bool Evaluate(string code, IReadOnlyDictionary<string, object> variables)
    {
        var result = false;

        try
        {
            var scriptEngine = new ScriptEngine();
            foreach (var variable in variables)
            {
                scriptEngine.SetGlobalValue(variable.Key, variable.Value);
            }

            result = scriptEngine.Evaluate<bool>(code);
        }
        catch (JavaScriptException)
        {
        }

        return result;
    }
}
