/*
 * Two-value enum; by default numbering BEFORE is 0 and AFTER is 1.
 */
namespace Vallalin.Dal.DB.Enums;

public enum FilterType
{
    BEFORE,
    AFTER
}
