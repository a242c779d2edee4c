/*
 * Checks that a host's type name appears, ignoring case, among the group type's allowed host
 * types. A group type with no list yields false. A list without the type, including an empty list,
 * throws a bad-request exception. A match yields true.
 */
using System.Linq;
using System;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Types
{
    public static class GroupHostValidator
    {
        public static bool ValidateGroupHostType(HostEntity host, GroupTypeEntity groupType)
        {
            var hostTypes = groupType.HostTypes;

            if (hostTypes == null)
            {
                return false;
            }

            var hostType = host.HostType.Name;
            var isRelevantType = hostTypes.Any(x => string.Equals(x.Name, hostType, StringComparison.InvariantCultureIgnoreCase));
            if (!isRelevantType)
            {
                throw new VallalinBadRequestException($"Host is not allowed for that group. ID = {host.Id}, Type = {hostType}");
            }

            return true;
        }
    }
}
