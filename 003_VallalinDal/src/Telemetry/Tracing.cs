/*
 * Exposes one shared Tracing instance for this assembly through Activity.
 */
using System.Diagnostics;

namespace Vallalin.Dal.Telemetry;

public class Tracing : global::Telemetry.Api.Tracing
{
    public static Tracing Activity = new Tracing();
}
