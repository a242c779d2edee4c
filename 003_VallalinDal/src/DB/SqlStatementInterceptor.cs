/*
 * Writes each SQL statement NHibernate prepares to the debug output, headed by the names of the
 * nearest two calling methods from the Vallalin namespace outside this interceptor, and returns
 * the statement unchanged.
 */
using System.Diagnostics;
using NHibernate;
using NHibernate.SqlCommand;

namespace Vallalin.Dal.DB;
public class SqlStatementInterceptor : EmptyInterceptor
{
    public override SqlString OnPrepareStatement(SqlString sql)
    {
        const int takeFrames = 2;

        var stackTrace = new StackTrace();

        // Frames run from innermost outward, so Take keeps the two closest callers; a frame with
        // no method yields a string that fails the prefix filter.
        var callers = (stackTrace.GetFrames() ?? new StackFrame[0])
            .Select(f => f?.GetMethod()?.ReflectedType?.FullName + "." + f?.GetMethod()?.Name)
            .Where(l => l.StartsWith("Vallalin.") && !l.Contains(nameof(SqlStatementInterceptor)))
            .Take(takeFrames)
            .ToArray();

        // Debug.WriteLine calls are compiled only into builds that define DEBUG.
        Debug.WriteLine(Environment.NewLine + string.Join(Environment.NewLine, callers));
        Debug.WriteLine("-----------------------------------------------------");
        Debug.WriteLine($"{sql}");
        Debug.WriteLine("-----------------------------------------------------");

        return sql;
    }
}
