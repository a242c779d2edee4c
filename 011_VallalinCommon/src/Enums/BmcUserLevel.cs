using System.ComponentModel;

// ReSharper disable InconsistentNaming
namespace Vallalin.Common.Enums;

/// <summary>
/// Values are the ipmitool privilege numbers; descriptions are the ipmitool level texts, which
/// recased give the Redfish role ids. ReadOnly is the Redfish role without an ipmitool level.
/// </summary>
public enum BmcUserLevel
{
    [Description("CALLBACK")] CALLBACK = 1,
    [Description("USER")] USER = 2,
    [Description("OPERATOR")] OPERATOR = 3,
    [Description("ADMINISTRATOR")] ADMINISTRATOR = 4,
    [Description("OEM")] OEM = 5,
    [Description("NO ACCESS")] NO_ACCESS = 15,
    ReadOnly = 16
}
