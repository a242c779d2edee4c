/*
 * Copies a profile by reparsing its model and JSON through ProfileParser, then copying over the
 * raw JSON text.
 */
using Vallalin.Common.Profile;
using Vallalin.Common.Enums;

namespace Vallalin.Inventory.Parsing
{
    public class ProfileInfoEditor
    {
        public ProfileInfo CloneProfile(ProfileInfo source)
        {
            var profileInfo = ProfileParser.Parse(source.Model, source.Json);
            profileInfo.JsonRaw = source.JsonRaw;
            return profileInfo;
        }
    }
}
