using System.Runtime.Serialization;

namespace Vallalin.Common.Enums.Sort;

public enum SystemEventsSortableColumns
{
    /// <summary>
    /// EnumMember gives the camelCase text serializers use in place of the member name.
    /// </summary>
    [EnumMember( Value = "createDate" )]
    CreateDate,
    [EnumMember( Value = "name" )]
    Name,
    [EnumMember( Value = "severity" )]
    Severity,
    [EnumMember( Value = "description" )]
    Description,
    [EnumMember( Value = "initiatorIp" )]
    InitiatorIp
}
