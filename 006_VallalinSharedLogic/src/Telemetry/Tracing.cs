/*
 * Gives the telemetry library's Tracing a shared static instance, Activity, in this namespace.
 */
namespace Vallalin.SharedLogic.Telemetry
{
  public class Tracing : global::Telemetry.Api.Tracing
  {

    public static Tracing Activity = new Tracing();

    public Tracing()
    {
    }
  }
}
