/*
 * Reads the LegacyStubsEnabled app setting once. An absent setting means false, and a value that
 * is not a boolean literal makes bool.Parse throw during type initialization.
 */
using System.Configuration;

namespace Vallalin.Common.Types;

public class LegacyStubsConfig
{
    public static readonly bool LegacyStubsEnabled = ConfigurationManager.AppSettings["LegacyStubsEnabled"] != null 
                                                     && bool.Parse(ConfigurationManager.AppSettings["LegacyStubsEnabled"]);
}
