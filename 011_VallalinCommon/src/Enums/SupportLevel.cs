/*
 * Support tiers numbered 0 to 7 in declared order. None is 3, not 0.
 */
namespace Vallalin.Common.Enums;

public enum SupportLevel
{
    Basic,
    Advanced,
    Extended,
    None,
    Regular,
    Intensive,
    Full,
    MaintenanceContract
}
