/*
 * Reads the mode once at type initialization, parsing the name while ignoring case; a missing key
 * gives Disabled, and an unknown name throws.
 */
using System.Configuration;
using Vallalin.Common.Enums;

namespace Vallalin.Common.Types;

public class BiosSettingsTestModeConfig
{
    public static readonly BiosSettingsTestMode Value = ConfigurationManager.AppSettings["BiosSettingsTestMode"] != null ? Enum.Parse<BiosSettingsTestMode>(ConfigurationManager.AppSettings["BiosSettingsTestMode"]!, true) : BiosSettingsTestMode.Disabled;
}
