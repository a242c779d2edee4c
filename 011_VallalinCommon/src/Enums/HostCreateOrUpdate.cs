/*
 * Marks whether a host operation creates a host or updates one.
 */
namespace Vallalin.Common.Enums;

public enum HostCreateOrUpdate
{
    Create,
    Update
}
