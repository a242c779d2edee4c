/*
 * The static constructor runs once, on first use of LicenseStorage. It sets the ".lic" extension,
 * takes the folder from the LicenseFolder app setting or else a fixed default path, and creates
 * that folder if missing; if this fails, the type cannot be used. The helpers list licence files
 * and build paths from a licence id.
 */
using System.Configuration;
using System.IO;
using Vallalin.Common.IO;

namespace Vallalin.Common.Licensing;

/// <summary>
/// Хранилище лицензий
/// </summary>
public static class LicenseStorage
{
    public static string LicenseFolder { get; }
    public static string LicenseFileExtension { get; }
    
    static LicenseStorage()
    {
        LicenseFileExtension = ".lic";
        LicenseFolder = ConfigurationManager.AppSettings["LicenseFolder"] ?? "/etc/tp/cxt723/cvt/yy";
        DirectoryEx.CreateIfNotExists(LicenseFolder);
    }

    /// <summary>
    /// Only the folder's top level is searched; files in subfolders are not returned.
    /// </summary>
    public static string[] GetLicenseFiles(string licenseFolder) =>
        Directory.GetFiles(licenseFolder, "*" + LicenseFileExtension, SearchOption.TopDirectoryOnly);
    
    public static string[] GetLicenseFiles() => 
        Directory.GetFiles(LicenseFolder, "*" + LicenseFileExtension, SearchOption.TopDirectoryOnly);

    public static string GetLicenseFileName(string licenseId)
    {
        return licenseId + LicenseFileExtension;
    }

    /// <summary>
    /// For example, id "abc" gives "abc.lic" inside LicenseFolder.
    /// </summary>
    public static string GetLicenseFileFullPath(string licenseId)
    {
        return Path.Combine(LicenseFolder, GetLicenseFileName(licenseId));
    }
}
