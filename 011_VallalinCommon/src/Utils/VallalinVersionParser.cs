/*
 * Parses version strings that use hyphens as dots, keeping at most three components.
 */
namespace Vallalin.Common.Utils;

public static class VallalinVersionParser
{
    public static bool TryParse(string versionAsString, out Version version)
    {
        bool result = Version.TryParse(versionAsString.Replace("-", "."), out version);

        if (result)
        {
            if (version.Minor < 0 || version.Build < 0)
            {
                version = new Version(version.Major, version.Minor);
            }
            else
            {
                version = new Version(version.Major, version.Minor, version.Build);
            }
        }

        return result;
    }
}
