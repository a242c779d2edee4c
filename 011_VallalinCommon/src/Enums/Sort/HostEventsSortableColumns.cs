/*
 * Host event sort columns whose EnumMember attributes give the wire names. Date and Status alias
 * CreateDate and Type, and Object and Sensor have no wire name.
 */
using System.Runtime.Serialization;

namespace Vallalin.Common.Enums.Sort;

public enum HostEventsSortableColumns
{
    [EnumMember( Value = "createDate" )]
    CreateDate,

    [EnumMember( Value = "type" )]
    Type,

    [EnumMember( Value = "initiator" )]
    Initiator,

    [EnumMember( Value = "initiatorIp" )]
    InitiatorIp,

    [EnumMember( Value = "name" )]
    Name,
    Date = CreateDate,
    Status = Type,
    Object,
    Sensor
}
