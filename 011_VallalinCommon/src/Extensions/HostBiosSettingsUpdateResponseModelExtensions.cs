/*
 * Decides whether a BIOS settings update reply means success.
 */
using System.Linq;
using Vallalin.Common.ApiModels.Host.BiosSettings;
using Vallalin.Common.Types;

namespace Vallalin.Common.Extensions
{
    public static class HostBiosSettingsUpdateResponseModelExtensions
    {
        /// <summary>
        /// Returns false if a password is needed or was wrong, or if any per-setting result has a
        /// status outside 200–299; an empty Results list counts as success.
        /// </summary>
        public static bool IsOk(this HostBiosSettingsUpdateResponseModel model)
        {
            if (model.RequirePassword)
                return false;

            if (model.InvalidPassword)
                return false;

            if (model.Results.Any(x => x.StatusCode < 200 || x.StatusCode > 299))
                return false;

            return true;
        }
    }
}
