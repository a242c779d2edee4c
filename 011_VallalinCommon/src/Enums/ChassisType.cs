// ReSharper disable InconsistentNaming
namespace Vallalin.Common.Enums;

/// <summary>
/// Stored as text in the device model; parsed ignoring case.
/// </summary>
public enum ChassisType
{
    None,
    Normal,
    Chassis,
    blade,
    Gateway,
    Embadded,
    /// <summary>
    /// A connection without access to the device; such hosts are not counted in a group's status.
    /// </summary>
    ПодключениеБезДоступа
}
