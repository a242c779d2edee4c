/*
 * Turns a Redfish account JSON object into a HostBmcAccountReadModel by mapping Id, UserName and
 * RoleId. The role string is matched to a BmcUserLevel by reflection over the enum's fields.
 */
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Redfish;

public static class AccountParser
{
    public static HostBmcAccountReadModel Parse(JObject jObject)
    {
        // Id must be numeric text, since int.Parse throws otherwise. A missing Id, UserName or
        // RoleId key makes the indexer yield null, and the ToString call on it then throws.
        var ret = new HostBmcAccountReadModel()
        {
            Id = int.Parse(jObject["Id"].ToString()),
            Login = jObject["UserName"].ToString(),
            UserLevel = ParseUserLevel(jObject["RoleId"].ToString())
        };

        return ret;
    }

    private static BmcUserLevel ParseUserLevel(string userLevel)
    {
        // Both sides are lower-cased, so "Administrator" and "administrator" match the same
        // member.
        userLevel = userLevel.ToLowerInvariant();
        var enumType = typeof(BmcUserLevel);
        foreach (var fieldInfo in enumType.GetFields())
        {
            var descAttribute = Attribute.GetCustomAttribute(fieldInfo, typeof(System.ComponentModel.DescriptionAttribute))
                as System.ComponentModel.DescriptionAttribute;
            // When a field has a DescriptionAttribute, only its Description is compared. The field
            // name is used only when there is no such attribute.
            if (descAttribute != null)
            {
                if (descAttribute.Description.ToLowerInvariant() == userLevel)
                    return (BmcUserLevel)fieldInfo.GetValue(null);
            }
            else
            {
                if (fieldInfo.Name.ToLowerInvariant() == userLevel)
                    return (BmcUserLevel)fieldInfo.GetValue(null);
            }
        }

        // Reached when no field matches, so an unknown RoleId surfaces from Parse as an
        // ArgumentException.
        throw new ArgumentException("Not found.", "userLevel");
    }
}
