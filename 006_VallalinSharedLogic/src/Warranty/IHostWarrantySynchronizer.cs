using System;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Warranty;

/// <summary>
/// Keeps stored warranty data in step with the warranty service, one host or all hosts.
/// </summary>
public interface IHostWarrantySynchronizer
{
    /// <summary>
    /// Обновить данные о гарантии хоста по его идентификатору
    /// </summary>
    /// <param name="hostId"></param>
    Task SynchronizeAsync(int hostId);
    
    /// <summary>
    /// Обновить данные о гарантии всех хостов.
    /// </summary>
    /// <param name="beforeUtc">Не обновлять если данные о гарантии превышают заданную дату.</param>
    /// <param name="token"></param>
    /// <param name="force">
    ///    Игнорировать признак <see cref="SharedLogic.Warranty.HostWarranty.IsExpired"/>.
    /// </param>
    /// <returns></returns>
    Task SynchronizeAllAsync(DateTime beforeUtc, string token = null, bool force = false);

    /// <summary>
    /// Clears the synchronizer's state so the next sync starts fresh.
    /// </summary>
    Task Reset();
}
