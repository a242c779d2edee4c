// Replacement for Telemetry.Api.Tracing (the Telemetry.Api package is not served here).
// Each derived Tracing owns one ActivitySource named after the assembly that declares it.
using System.Diagnostics;

namespace Telemetry.Api;

public class Tracing
{
    public ActivitySource Source { get; }

    public Tracing()
    {
        var name = GetType().Assembly.GetName();
        Source = new ActivitySource(name.Name!, name.Version?.ToString());
    }
}
