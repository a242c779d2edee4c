namespace Vallalin.Common.Enums;

public enum HostSettingsKind
{
    /// <summary>
    /// Bmc is 0, the value of an unset kind.
    /// </summary>
    Bmc,
    Bios
}
