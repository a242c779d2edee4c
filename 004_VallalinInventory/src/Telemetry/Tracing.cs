/*
 * Subclasses the telemetry library's Tracing, exposing one shared static instance.
 */
using Telemetry.Api;

namespace Vallalin.Inventory.Telemetry
{
    public class Tracing : global::Telemetry.Api.Tracing
    {
        public static Tracing Activity = new Tracing();
    }
}
