/*
 * Sort direction, whose EnumMember wire strings are asc and desc.
 */
using System.Runtime.Serialization;

namespace Vallalin.Common.Enums.Sort;

public enum SortOrder
{
    [EnumMember( Value = "asc" )]
    Asc,

    [EnumMember( Value = "desc" )]
    Desc
}
