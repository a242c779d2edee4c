/*
 * Converts RADIUS users to backup records and back. The password is written only when
 * includePasswords is true. A restore without one gets a generated random password instead of
 * null.
 */
using Vallalin.Dal.Backup.Entities.Dzbackup;
using Vallalin.Radius.Protocol;
using Vallalin.Common.Utils;

namespace Vallalin.SharedLogic.Extensions
{
    public static class RadiusUserExtensions
    {
        public static RadiusUserBackup ToBackup(this RadiusUser user, bool includePasswords)
        {
            return new RadiusUserBackup
            {
                UserName = user.UserName,
                Password = includePasswords ? user.Password : null
            };
        }

        public static RadiusUser ToEntity(this RadiusUserBackup backup)
        {
            return new RadiusUser
            {
                UserName = backup.UserName,
                Password = backup.Password ?? RandomStringGenerator.Generate(5)
            };
        }
    }
}
