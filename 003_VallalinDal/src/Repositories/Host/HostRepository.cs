/*
 * Reads and writes host records and host types through NHibernate. Every data method opens its own
 * session from the shared DbContext and disposes it before returning, so callers get entities
 * whose session is already closed. Most queries skip rows whose IsDeleted flag is set. Delete and
 * DeleteAll remove rows for real, MarkAsDeleted only sets the flag, and GetDeleted returns the
 * flagged rows. Writes run in one transaction that is committed last. SaveSafe and the Update
 * methods swallow StaleObjectStateException, so a version conflict drops the change without
 * telling the caller.
 */
using Vallalin.Common.Cryptography;
using Vallalin.Common.Enums;
using Vallalin.Common.Types;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Exceptions;
using Vallalin.Dal.Extensions;
using static Vallalin.Dal.Telemetry.Tracing;
using NHibernate;
using NHibernate.Linq;
using Telemetry.Api;

namespace Vallalin.Dal.Repositories.Host;

public class HostRepository : IHostRepository
{
    /// <summary>
    /// Gives out sessions; no session is kept in a field, so nothing is shared between calls apart
    /// from this context.
    /// </summary>
    private readonly DbContext _context;

    /// <summary>
    /// Used only to encrypt ManagementPassword in SaveAsync (when asked) and in
    /// EncryptManagementPasswordAndSave.
    /// </summary>
    private readonly IEncryptor _encryptor;

    public HostRepository(DbContext context, IEncryptor encryptor)
    {
        _context = context;
        _encryptor = encryptor;
    }

    /// <summary>
    /// Result order is not specified here; GetAllSync orders by Id.
    /// </summary>
    public async Task<IList<HostEntity>> GetAll()
    {
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>()
            .Where(x => x.IsDeleted == false).ToListAsync();

        return result;
    }

    /// <summary>
    /// Uses FirstOrDefault, so when several live hosts share a Guid, which one comes back is not
    /// specified; returns null when none matches.
    /// </summary>
    public async Task<HostEntity> GetHostByGuid(Guid guid)
    {
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>()
            .FirstOrDefaultAsync(x => x.Guid == guid && x.IsDeleted == false);

        return result;
    }

    public async Task<IList<HostEntity>> GetBySerialNum(string serNum)
    {
        // Both sides are uppercased, so the match ignores case: "ab12" finds a stored "AB12". A
        // null argument throws here, before any session is opened.
        serNum = serNum.ToUpperInvariant();
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>()
            .Where(x => x.SerialNumber.ToUpperInvariant() == serNum && x.IsDeleted == false).ToListAsync();

        return result;
    }

    public async Task<IList<HostEntity>> GetByMac(string mac)
    {
        // Same case-insensitive match as GetBySerialNum, so "aa:bb" and "AA:BB" are equal.
        mac = mac.ToUpperInvariant();
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>()
            .Where(x => x.Mac.ToUpperInvariant() == mac && x.IsDeleted == false).ToListAsync();

        return result;
    }

    public async Task<IList<HostEntity>> GetByMac2(string mac2)
    {
        mac2 = mac2.ToUpperInvariant();
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>()
            .Where(x => x.Mac2.ToUpperInvariant() == mac2 && x.IsDeleted == false).ToListAsync();

        return result;
    }

    /// <summary>
    ///     Сохранение новых или обновление существующих хостов
    /// </summary>
    /// <param name="host"></param>
    /// <returns></returns>
    public async Task Save(HostEntity host)
    {
        // SaveOrUpdate inserts a transient entity and updates a known one; nothing reaches the
        // database until the commit.
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();

        await session.SaveOrUpdateAsync(host);

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Same as Save, but a StaleObjectStateException from a concurrent version change is swallowed.
    /// The using scopes end before the catch runs, so the uncommitted transaction is disposed and
    /// the host is not written.
    /// </summary>
    public async Task SaveSafe(HostEntity host)
    {
        try
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            await session.SaveOrUpdateAsync(host);

            await transaction.CommitAsync();
        }
        catch (StaleObjectStateException)
        {
                return;
        }
    }

    /// <summary>
    ///     Возвращает один хост по ID
    /// </summary>
    /// <param name="hostId"></param>
    /// <returns></returns>
    public async Task<HostEntity> FindOne(int hostId)
    {
        // SingleOrDefault throws if more than one live row has this Id, and returns null for a
        // missing or soft-deleted host.
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>()
            .SingleOrDefaultAsync(x => x.Id == hostId && x.IsDeleted == false);

        return result;
    }

    /// <summary>
    /// A host in the given activation status that carries one of the identifiers, or null.
    /// </summary>
    public async Task<HostEntity> GetBy(ActivationStatus activationStatus, string serialNumber, string manualSerialNumber, Guid? uid, string mac)
    {
        // Any one identifier is enough to match. The != null guards stop a host with an empty
        // column from matching when the caller passes null for that argument.
        using var session = _context.OpenSession();

        // The status is not in the query, so every live host with a matching identifier is loaded.
        // Example: two hosts share a MAC, one Active and one not; both are fetched and the filter
        // below picks one.
        var hosts = await session.Query<HostEntity>()
            .Where(x => x.IsDeleted == false &&
                        (x.SerialNumber != null && x.SerialNumber == serialNumber ||
                         x.ManualSerialNumber != null && x.ManualSerialNumber == manualSerialNumber ||
                         x.Mac != null && x.Mac == mac ||
                         x.Guid == uid))
            .ToListAsync();

        // The status is compared parsed, as its names (Active, Activated) share one value.
        return hosts.FirstOrDefault(x => x.GetActivationStatus() == activationStatus);
    }

    /// <summary>
    /// LastMetrics is written in UTC and read back without a kind.
    /// </summary>
    public static void AdjustUtcTimeFormat(HostEntity entity)
    {
        // Changes the entity in place and does not save it; a null LastMetrics stays null.
        entity.LastMetrics = entity.LastMetrics?.GetUtcTime();
    }

    public async Task<HostEntity> FindOneWithWarranty(int hostId)
    {
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>()
            .SingleOrDefaultAsync(x => x.Id == hostId && x.IsDeleted == false);

        // Loads Warranty while the session is still open, so the caller can read it after the
        // session is disposed.
        if (result != null)
            NHibernateUtil.Initialize(result.Warranty);

        return result;
    }
    
    /// <summary>
    ///     Возвращает найденные хосты
    /// </summary>
    /// <param name="hostsIds"></param>
    /// <returns></returns>
    public async Task<IList<HostEntity>> Find(ISet<int> hostsIds)
    {
        using var session = _context.OpenSession();

        // Unlike FindOrAll, a null or empty set is not read as "all hosts".
        var result = await session.Query<HostEntity>()
            .Where(x => hostsIds.Contains(x.Id) && x.IsDeleted == false).ToListAsync();

        return result;
    }

    /// <summary>
    ///     Возвращает найденные хосты или все
    /// </summary>
    /// <param name="hostsIds"></param>
    /// <returns></returns>
    public async Task<IList<HostEntity>> FindOrAll(ISet<int> hostsIds)
    {
        // Wraps the query in a tracing activity named FindOrAll, which ends when the method
        // returns.
        using var activity = Activity.Source.StartActivity(this, "FindOrAll", System.Diagnostics.ActivityKind.Internal);
        using var session = _context.OpenSession();

        // A null or empty set turns off the Id filter. Example: {} returns every live host, and
        // {3, 7} returns at most those two.
        var result = await session.Query<HostEntity>()
            .Where(x => (hostsIds == null || hostsIds.Count == 0 || hostsIds.Contains(x.Id)) && x.IsDeleted == false)
            .ToListAsync();

        return result;
    }

    public async Task<IList<HostEntity>> GetAllByIntegrationAccountId(int integrationId)
    {
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>()
            .Where(x => x.IntegrationAccount.Id == integrationId && x.IsDeleted == false).ToListAsync();

        return result;
    }

    public async Task<HostTypeEntity> GetHostTypeByName(string hostTypeName)
    {
        using var session = _context.OpenSession();

        // Exact name match with no IsDeleted filter on host types; returns null when no type has
        // this name.
        return await session.Query<HostTypeEntity>().FirstOrDefaultAsync(x => x.Name == hostTypeName);
    }

    /// <summary>
    ///     Сохранение новых или обновление существующих хостов
    /// </summary>
    /// <param name="hosts"></param>
    /// <param name="encryptManagementPassword"></param>
    /// <returns></returns>
    public async Task<IList<HostEntity>> SaveAsync(IList<HostEntity> hosts, bool encryptManagementPassword = false)
    {
        // All hosts share one transaction, so if any save or the commit fails, none of them is
        // committed.
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();

        foreach (var host in hosts)
        {
            // Encrypts whatever value the field holds and writes it back into the caller's entity.
            // Pass true only when the passwords are plain text; null or empty passwords are left
            // alone.
            if (encryptManagementPassword && !string.IsNullOrEmpty(host.ManagementPassword))
                host.ManagementPassword = _encryptor.Encrypt(host.ManagementPassword);

            await session.SaveOrUpdateAsync(host);
        }

        await transaction.CommitAsync();

        // Returns the same list instance it was given.
        return hosts;
    }

    public async Task<HostEntity> Delete(int hostId)
    {
        try
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            // No IsDeleted filter, so a soft-deleted host can be removed too. When no row matches,
            // nothing is committed and null is returned.
            var hostEntity = await session.Query<HostEntity>().SingleOrDefaultAsync(x => x.Id == hostId)
                .ConfigureAwait(false);

            if (hostEntity != null)
            {
                await session.DeleteAsync(hostEntity).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }

            return hostEntity;
        }
        catch (Exception e) when (e.InnerException != null && e.InnerException.Message.Contains(
                                      "update or delete on table \"hosts\" violates foreign key constraint \"schedule_host_host_id_fkey\" on table \"schedule_host\""))
        {
            // Tells the caller that the host is still used by scheduled tasks; the row stays in
            // place.
            throw new EntityIsBeingUsedException(
                $"Невозможно удалить устройство с ID={hostId}, используется в задачах по расписанию");
        }
    }
    
    /// <summary>
    /// Soft delete: the row stays and only IsDeleted is set, so the other queries here stop
    /// returning it. An already flagged host is found and saved again.
    /// </summary>
    public async Task<HostEntity> MarkAsDeleted(int hostId)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();

        var hostEntity =
            await session.Query<HostEntity>().SingleOrDefaultAsync(x => x.Id == hostId).ConfigureAwait(false);

        if (hostEntity != null)
        {
            hostEntity.IsDeleted = true;
            await session.SaveOrUpdateAsync(hostEntity);
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        return hostEntity;
    }

    /// <summary>
    ///     Удаляет все хосты
    /// </summary>
    /// <returns></returns>
    public async Task<IList<HostEntity>> DeleteAll()
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();

        // Loads every row, soft-deleted ones included, and deletes them one by one in a single
        // transaction; the returned entities no longer exist in the database.
        var hostEntities = await session.Query<HostEntity>().ToListAsync().ConfigureAwait(false);

        foreach (var hostEntity in hostEntities) await session.DeleteAsync(hostEntity).ConfigureAwait(false);

        await transaction.CommitAsync().ConfigureAwait(false);

        return hostEntities;
    }

    public async Task<IList<HostEntity>> GetByIp(string ip)
    {
        // Same case-insensitive match as GetByMac, which matters for addresses with hex letters.
        ip = ip.ToUpperInvariant();
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>()
            .Where(x => x.IpAddress.ToUpperInvariant() == ip && x.IsDeleted == false).ToListAsync();

        return result;
    }

    public async Task<IList<HostEntity>> GetAllRequireWarrantySynchronizationAsync(DateTime beforeUtc, bool force = false)
    {
        using ISession session = _context.OpenSession();

        var hosts = await session.Query<HostEntity>()
            .Where(x => (x.SerialNumber != null || x.SerialNumber != x.Warranty.SerialNumber) &&
                        (force || x.Warranty.LastSynchronizeDate == null || x.Warranty.LastSynchronizeDate < beforeUtc) && x.IsDeleted == false)
            .ToListAsync();

        // Forces each Warranty to load before the session closes, so callers can read it
        // afterwards.
        foreach(var host in hosts)
        {
            NHibernateUtil.Initialize(host.Warranty);
        }

        return hosts;
    }
    public async Task<IList<HostEntity>> GetFreeJbods(ISet<string> jbodModels)
    {
        using var session = _context.OpenSession();

        // Free means no parent host. Only live JBOD-type hosts whose model name is in the given
        // set are returned.
        var result = await session.Query<HostEntity>()
            .Where(x => x.ParentHostId == null && x.IsDeleted == false
                                               && x.HostType.Name == HostTypeNames.JBOD &&
                                               jbodModels.Contains(x.Model.Name)).ToListAsync();

        return result;
    }

    public async Task<IList<HostEntity>> GetChildrenAsync(int hostId)
    {
        using var session = _context.OpenSession();

        // Returns direct children only, one level down, and skips soft-deleted ones.
        var result = await session.Query<HostEntity>()
            .Where(x => x.ParentHostId == hostId && x.IsDeleted == false).ToListAsync();

        return result;
    }

    public async Task<IList<HostTypeEntity>> AllHostTypes()
    {
        using var session = _context.OpenSession();

        // Returns every host type, with no filter.
        return await session.Query<HostTypeEntity>().ToListAsync();
    }

    public IList<HostEntity> GetAllSync()
    {
        using var session = _context.OpenSession();

        // Same filter as GetAll, but ordered by Id and run synchronously.
        var result = session.Query<HostEntity>().Where(x => x.IsDeleted == false).OrderBy(x => x.Id).ToList();

        return result;
    }

    public IList<HostEntity> GetAllRequireLicense()
    {
        using var session = _context.OpenSession();

        // Synchronous twin of GetAllRequireLicenseAsync, with the same filter.
        var result = session.Query<HostEntity>().Where(x => x.Model.RequireLicense && x.IsDeleted == false).ToList();

        return result;
    }

    public async Task<IList<HostEntity>> GetAllRequireLicenseAsync()
    {
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>().Where(x => x.Model.RequireLicense && x.IsDeleted == false)
            .ToListAsync();

        return result;
    }

    public async Task<IList<HostEntity>> GetHostsForCollector()
    {
        using var session = _context.OpenSession();

        // DataSource is stored as text, so the enum's name is compared. Module form factors and
        // the Software host type are left out.
        var result = await session.Query<HostEntity>().Where(x =>
                x.IsDeleted == false && x.Model.DataSource == DataSource.G.ToString() &&
                x.Model.FormFactor != FormFactor.Module && x.Model.HostType.Name != HostTypeNames.Software)
            .ToListAsync();

        return result;
    }

    /// <summary>
    /// Synchronous list save in one transaction; passwords are stored as given.
    /// </summary>
    public void Save(IList<HostEntity> hosts)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();

        foreach (var host in hosts)
        {
            session.SaveOrUpdate(host);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Unlike SaveAsync, encryption is not optional here: every non-empty password is encrypted in
    /// place before the save, so only plain-text values should be passed.
    /// </summary>
    public void EncryptManagementPasswordAndSave(IList<HostEntity> hosts)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();

        foreach (var host in hosts)
        {
            if (!string.IsNullOrEmpty(host.ManagementPassword))
                host.ManagementPassword = _encryptor.Encrypt(host.ManagementPassword);

            session.SaveOrUpdate(host);
        }

        transaction.Commit();
    }

    public IList<HostEntity> GetChildren(int hostId)
    {
        using var session = _context.OpenSession();

        // Synchronous twin of GetChildrenAsync.
        var result = session.Query<HostEntity>().Where(x => x.ParentHostId == hostId && x.IsDeleted == false).ToList();

        return result;
    }

    public async Task<IList<HostEntity>> GetByProfileId(int profileId)
    {
        using var session = _context.OpenSession();

        var result = await session.Query<HostEntity>().Where(x => x.ProfileId == profileId && x.IsDeleted == false)
            .ToListAsync();

        return result;
    }

    public IList<HostEntity> GetLicFreeModulesFromLicChassis()
    {
        using var session = _context.OpenSession();
        // First query: live modules that have a parent and need no licence.
        var modules = session.Query<HostEntity>()
            .Where(x => x.ParentHostId != null && x.Model.FormFactor == FormFactor.Module &&
                        x.Model.RequireLicense == false && x.IsDeleted == false).ToList();

        var parentHostIds = modules.Select(x => x.ParentHostId!.Value).ToHashSet();

        // Second query, on the same session: which of those parents need a licence. It does not
        // check IsDeleted on the parents.
        var parents = session.Query<HostEntity>()
            .Where(x => parentHostIds.Contains(x.Id) && x.Model.RequireLicense).ToList();

        // Keeps modules whose parent was found. Example: module A has parent 5 and B has parent 6;
        // if only host 5 needs a licence, the result is [A].
        return modules.Where(x => parents.Any(p => p.Id == x.ParentHostId!.Value)).ToList();
    }

    public async Task<IList<HostEntity>> GetDeleted()
    {
        using var session = _context.OpenSession();
        // Only soft-deleted hosts, the reverse of the other queries.
        var result = await session.Query<HostEntity>().Where(x => x.IsDeleted).ToListAsync();

        return result;
    }

    public async Task<int> GetAllRequireLicenseInMonitoringCount()
    {
        using var session = _context.OpenSession();

        // The database does the count. DeviceMode must equal "MONITORING" exactly, with the same
        // case.
        var result = await session.Query<HostEntity>().Where(x =>
                x.Model.RequireLicense && x.IsDeleted == false && x.DeviceMode == "MONITORING")
            .CountAsync();

        return result;
    }

    public async Task UpdateHostParametersSafe(int hostId, HostParametersUpdateInfo hostParametersUpdateInfo)
    {
        try
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            // A missing or soft-deleted host leaves the method without any write.
            var hostEntity =
                await session.Query<HostEntity>().FirstOrDefaultAsync(x => x.Id == hostId && x.IsDeleted == false)
                    .ConfigureAwait(false);

            if (hostEntity != null)
            {
                // Each field is copied only when its Update flag is set, so fields not flagged
                // keep their stored values.
                if (hostParametersUpdateInfo.UpdateSerialNumber)
                    hostEntity.SerialNumber = hostParametersUpdateInfo.SerialNumber;

                if (hostParametersUpdateInfo.UpdateMac)
                    hostEntity.Mac = hostParametersUpdateInfo.Mac;

                if (hostParametersUpdateInfo.UpdateState)
                {
                    hostEntity.State = hostParametersUpdateInfo.State;
                    // Changing the state clears the description, so an old text cannot stay
                    // attached to the new state.
                    hostEntity.StateDescription = string.Empty;
                }

                await session.SaveOrUpdateAsync(hostEntity).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
        catch (StaleObjectStateException)
        {
            return;
        }
    }

    public async Task UpdateDeviceTime(int hostId, DateTime? diffUpdateTime, long? timeDiffMs)
    {
        try
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            var hostEntity =
                await session.Query<HostEntity>().FirstOrDefaultAsync(x => x.Id == hostId && x.IsDeleted == false)
                    .ConfigureAwait(false);

            if (hostEntity != null)
            {
                // Both values are overwritten as given, so passing null clears them.
                hostEntity.DiffUpdateTime = diffUpdateTime;
                hostEntity.TimeDiffMs = timeDiffMs;

                await session.SaveOrUpdateAsync(hostEntity).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
        catch (StaleObjectStateException)
        {
            return;
        }
    }

    public async Task UpdateDoNotMonitor(int hostId, DateTime? doNotMonitorStart, int? doNotMonitorDurationMins)
    {
        try
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            var hostEntity =
                await session.Query<HostEntity>().FirstOrDefaultAsync(x => x.Id == hostId && x.IsDeleted == false)
                    .ConfigureAwait(false);

            if (hostEntity != null)
            {
                // Both fields are replaced as given; null start and duration clear any
                // do-not-monitor window.
                hostEntity.DoNotMonitorStart = doNotMonitorStart;
                hostEntity.DoNotMonitorDurationMins = doNotMonitorDurationMins;

                await session.SaveOrUpdateAsync(hostEntity).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
        catch (StaleObjectStateException)
        {
            return;
        }
    }

    public async Task UpdateDeviceGuid(int hostId, Guid deviceGuid)
    {
        try
        {
            using var session = _context.OpenSession();
            using var transaction = session.BeginTransaction();

            var hostEntity =
                await session.Query<HostEntity>().FirstOrDefaultAsync(x => x.Id == hostId && x.IsDeleted == false)
                    .ConfigureAwait(false);

            if (hostEntity != null)
            {
                // Only DeviceGuid changes; a missing or soft-deleted host, or a version conflict,
                // leaves the row as it was.
                hostEntity.DeviceGuid = deviceGuid;

                await session.SaveOrUpdateAsync(hostEntity).ConfigureAwait(false);
                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }
        catch (StaleObjectStateException)
        {
            return;
        }
    }
}
