/*
 * Reads SmtpCheckTimeoutInSeconds once, when the class is first used, and falls back to 10 seconds
 * if the setting is absent. A non-integer value makes int.Parse throw during type initialization.
 */
using System.Configuration;

namespace Vallalin.Common.Types;

public static class SmtpConfig
{
    public static readonly int SmtpCheckTimeoutInSeconds = ConfigurationManager.AppSettings["SmtpCheckTimeoutInSeconds"] != null 
                                                         ? int.Parse(ConfigurationManager.AppSettings["SmtpCheckTimeoutInSeconds"]) 
                                                         : 10;
}
