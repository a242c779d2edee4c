// Replacement for NReco.Linq.LambdaParser (the NReco.LambdaParser package is not served here).
// Eval hands the expression to DynamicExpresso.Core: every variable becomes a parameter typed by its
// value (null as object). Variable names that are no C# identifiers (the notification rules use
// "block@variable@value") are renamed in the expression text first. A delegate variable whose last
// parameter is object[] can be called with a plain argument list, e.g. In(x, "a", "b").
// Parsed expressions are cached per text and parameter types; one instance serves many threads.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using DynamicExpresso;

namespace NReco.Linq;

public class LambdaParser
{
    private readonly ConcurrentDictionary<string, Lambda> _cache = new();

    public object Eval(string expr, IDictionary<string, object> vars)
    {
        var code = expr;
        var parameters = new List<Parameter>();
        // Longer names first, so that no name is replaced inside a longer one.
        foreach (var (name, value, i) in vars.OrderByDescending(v => v.Key.Length).Select((v, i) => (v.Key, v.Value, i)))
        {
            var alias = name;
            if (!Regex.IsMatch(name, @"^[A-Za-z_]\w*$"))
            {
                alias = "__var" + i;
                code = Regex.Replace(code, @"(?<![\w@])" + Regex.Escape(name) + @"(?![\w@])", alias);
            }
            var arg = ParamsForm(value);
            parameters.Add(new Parameter(alias, arg?.GetType() ?? typeof(object), arg));
        }
        var key = code + "\n" + string.Join(";", parameters.Select(p => p.Name + ":" + p.Type.AssemblyQualifiedName));
        var lambda = _cache.GetOrAdd(key, _ => new Interpreter().Parse(code, parameters.ToArray()));
        return lambda.Invoke(parameters.Select(p => p.Value).ToArray());
    }

    private delegate TResult ParamsFunc<in T, out TResult>(T arg, params object[] rest);

    private static object ParamsForm(object value)
    {
        if (value is not Delegate d) return value;
        var invoke = d.GetType().GetMethod("Invoke")!;
        var ps = invoke.GetParameters();
        if (ps.Length != 2 || ps[1].ParameterType != typeof(object[]) || invoke.ReturnType == typeof(void)) return value;
        var type = typeof(ParamsFunc<,>).MakeGenericType(ps[0].ParameterType, invoke.ReturnType);
        return Delegate.CreateDelegate(type, d, invoke);
    }
}
