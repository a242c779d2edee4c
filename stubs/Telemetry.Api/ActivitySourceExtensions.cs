// Replacement for the Telemetry.Api StartActivity extension (the Telemetry.Api package is not served here).
// Starts an activity named "<caller type>.<member>"; null when nothing listens to the source.
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Telemetry.Api;

public static class ActivitySourceExtensions
{
    public static Activity StartActivity(this ActivitySource source, object caller,
        [CallerMemberName] string name = "", ActivityKind kind = ActivityKind.Internal)
    {
        var type = caller as Type ?? caller?.GetType();
        return source.StartActivity(type == null ? name : $"{type.Name}.{name}", kind);
    }
}
