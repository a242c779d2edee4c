namespace Vallalin.Common.Licensing;

using System;

/// <summary>
/// Возможности лицензии
/// </summary>
public static class LicenseFeatures
{
    /// <summary>
    /// Версия продукта меняется при замене всех электронных ключей в Мастерах под новую мажорную версию,
    /// для дефолтных энергоучетных устройств - проверка мажорной версии
    /// </summary>
    public static string MajorVersion = "Major Version";

    /// <summary>
    /// Keys for the license Features dictionary; Agents holds the agent list as JSON.
    /// </summary>
    public static string ProductId = "Product Id";
    public static string LicenseFileId = "License File Id";
    public static string RequestInfos = "RequestsInfos";
    public static string Agents = "Agents";

    /// <summary>
    /// Версии, с которыми работает лицензия - пока используем проверку по major версии (например 5.1 и 4.4).
    /// </summary>
    public static string ProductVersion = "Product Version";

    public static string MachineId = "Machine ID";
    public static string LicenseId = "License Id";
    public static string SerialNumber = "Serial Number";
    public static string DeviceCount = "Device Count";
    public static string ExpirationDate = "Expiration Date";
    public static string SupportExpirationDate = "Support Expiration Date";
    public static string SupportLevel = "Support Level";
    public static string SupportToken = "Support Token";
}
