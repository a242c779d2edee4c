/*
 * Schedule event sort columns with EnumMember wire names. Date, HostStatus and Description alias
 * the three columns' values 0 to 2.
 */
using System.Runtime.Serialization;

namespace Vallalin.Common.Enums.Sort;

public enum ScheduleEventsSortableColumns
{
    [EnumMember( Value = "createDate" )]
    CreateDate,

    [EnumMember( Value = "status" )]
    Status,

    [EnumMember( Value = "shortDescription" )]
    ShortDescription,
    Date = CreateDate,
    HostStatus = Status,
    Description = ShortDescription
}
