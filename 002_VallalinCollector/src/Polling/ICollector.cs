/*
 * Contract for a collector whose work is started by an asynchronous Run.
 */
namespace Vallalin.Collector.Polling;

internal interface ICollector
{
    Task Run();
}
