namespace Vallalin.Common.Enums;

/// <summary>
/// Код оснастки лицензий загруженных в систему
/// </summary>
public enum SystemEventLicenseActivationCode
{
    /// <summary>
    /// How an uploaded license is applied.
    /// </summary>
    AddNew,
    AddNewLicense = AddNew,
    AddAdditional,
    AddAdditionalLicense = AddAdditional,
    Replace,
    ReplaceLicense = Replace,
    LicenseInfo
}
