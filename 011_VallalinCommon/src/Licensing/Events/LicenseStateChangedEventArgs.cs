using System;

namespace Vallalin.Common.Licensing.Events;

/// <summary>
/// Event agrs для события LicenseStateChanged.
/// </summary>
public class LicenseStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Макс. поддерживаемое лицензией количество устройств.
    /// </summary>
    public uint DeviceCount { get; }

    /// <summary>
    /// Дата окончания срока действия лицензии.
    /// </summary>
    public DateTime? ExpirationDateUtc { get; }

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="deviceCount">Макс. поддерживаемое лицензией количество устройств.</param>
    /// <param name="expirationDateUtc">Дата окончания срока действия лицензии.</param>
    public LicenseStateChangedEventArgs(uint deviceCount, DateTime? expirationDateUtc)
    {
        // A value of null means the license has no expiration date.
        DeviceCount = deviceCount;
        ExpirationDateUtc = expirationDateUtc;
    }
}
