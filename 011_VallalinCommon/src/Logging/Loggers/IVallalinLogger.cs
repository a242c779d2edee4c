/*
 * Message logging contract with a blocking form and an awaitable form.
 */
using System.Threading.Tasks;

namespace Vallalin.Common.Logging.Loggers;

public interface IVallalinLogger
{
    void Log( string message );
    Task LogAsync( string message );
}
