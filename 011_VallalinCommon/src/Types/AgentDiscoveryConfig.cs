/*
 * Agent discovery settings, each read once from app settings at type initialization with a numeric
 * default; a non-numeric value makes int.Parse throw, which surfaces as a
 * TypeInitializationException.
 */
using System.Configuration;

namespace Vallalin.Common.Types;

public class AgentDiscoveryConfig
{
    public static readonly int DegreeOfParallelism = ConfigurationManager.AppSettings["AgentDiscoveryDegreeOfParallelism"] != null ? int.Parse(ConfigurationManager.AppSettings["AgentDiscoveryDegreeOfParallelism"]!) : 20;
    /// <summary>
    /// No default and not readonly: null when the key is missing, since the ! only silences the
    /// compiler, and assignable at runtime.
    /// </summary>
    public static string Secret = ConfigurationManager.AppSettings["AgentSecret"]!;
    public static readonly int AgentPort = ConfigurationManager.AppSettings["AgentPort"] != null ? int.Parse(ConfigurationManager.AppSettings["AgentPort"]!) : 80;
    public static readonly int AgentPortCheckTimeoutInSeconds = ConfigurationManager.AppSettings["AgentPortCheckTimeoutInSeconds"] != null ? int.Parse(ConfigurationManager.AppSettings["AgentPortCheckTimeoutInSeconds"]!) : 5;
    public static readonly int AgentsKeepAliveSearchTimeoutInSeconds = ConfigurationManager.AppSettings["AgentsKeepAliveSearchTimeoutInSeconds"] != null ? int.Parse(ConfigurationManager.AppSettings["AgentsKeepAliveSearchTimeoutInSeconds"]!) : 60;
    /// <summary>
    /// Default is 8 * 60 = 480 minutes; the add timeout below uses the same default.
    /// </summary>
    public static readonly int AgentsSearchTimeoutInMinutes = ConfigurationManager.AppSettings["AgentsSearchTimeoutInMinutes"] != null ? int.Parse(ConfigurationManager.AppSettings["AgentsSearchTimeoutInMinutes"]!) : 8 * 60;
    public static readonly int AgentsKeepAliveAddTimeoutInSeconds = ConfigurationManager.AppSettings["AgentsKeepAliveAddTimeoutInSeconds"] != null ? int.Parse(ConfigurationManager.AppSettings["AgentsKeepAliveAddTimeoutInSeconds"]!) : 60;
    public static readonly int AgentsAddTimeoutInMinutes = ConfigurationManager.AppSettings["AgentsAddTimeoutInMinutes"] != null ? int.Parse(ConfigurationManager.AppSettings["AgentsAddTimeoutInMinutes"]!) : 8 * 60;
}
