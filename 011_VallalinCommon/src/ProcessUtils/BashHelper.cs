/*
 * Finds a package's new version in package lister output. For example, a line "pkg/stable 2.1
 * amd64 [upgradable from: 2.0]" gives "2.1" for "pkg", while "pkg-dev/..." and "pkg2/..." lines
 * are skipped.
 */
using System.Text.RegularExpressions;

namespace Vallalin.Common.ProcessUtils;

public static class BashHelper
{
    public static string ExtractPackageVersion(string output, string packageName)
    {
        // The name must start a line; the character after it may be neither a hyphen nor a digit,
        // and the captured field is the first space-delimited word.
        string pattern = $"(?m)^{Regex.Escape(packageName)}(?!-)\\D[^ ]* (\\S+) .*upgradable from";
        Match match = Regex.Match(output, pattern);
    
        if (match.Success)
        {
            return match.Groups[1].Value;
        }

        // Null means no upgradable line for this package.
        return null;
    }
}
