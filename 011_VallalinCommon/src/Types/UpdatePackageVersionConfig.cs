/*
 * Package update settings read once from app settings at type initialization, each with a default;
 * the check interval defaults to 30 minutes, and a non-numeric value makes int.Parse throw.
 */
using System.Configuration;

namespace Vallalin.Common.Types;

public static class UpdatePackageVersionConfig
{
    public static readonly string PackageName = ConfigurationManager.AppSettings["PackageName"] ?? "quasavo";
    public static readonly string LogFilePath = ConfigurationManager.AppSettings["PackageUpdateLogFilePath"] ?? "/var/lib/quasavo/logs/quasavo_install.log";
    public static readonly string DpkgDir = ConfigurationManager.AppSettings["DpkgDir"] ?? "dpkgs";
    public static readonly int NewPackageCheckInternvalInMinutes = ConfigurationManager.AppSettings["NewPackageCheckInternvalInMinutes"] != null ? int.Parse(ConfigurationManager.AppSettings["NewPackageCheckInternvalInMinutes"]!) : 30;
}
