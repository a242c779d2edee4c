using System.Configuration;

namespace Vallalin.Common.Types;

/// <summary>
/// Retry delays of the collector (milliseconds), from app settings.
/// </summary>
public static class CollectorConfig
{
    /// <summary>
    /// Read once when the class is first used; a value that does not parse makes that first use
    /// throw.
    /// </summary>
    public static readonly bool UseExponentialDelayInRetry = bool.Parse(ConfigurationManager.AppSettings["UseExponentialDelayInRetry"] ?? "false");
    public static readonly int RetryTimeout = int.Parse(ConfigurationManager.AppSettings["RetryTimeout"] ?? "1000");
    public static readonly int RetryTimeoutMinInMs = int.Parse(ConfigurationManager.AppSettings["RetryTimeoutMinInMs"] ?? "100");
    public static readonly int RetryTimeoutMaxInMs = int.Parse(ConfigurationManager.AppSettings["RetryTimeoutMaxInMs"] ?? "60000");
}
