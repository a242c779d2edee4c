/*
 * Fills hosts' warranty records from a WIBS client and persists the results. For one host, it
 * loads the host with its warranty, snapshots the warranty and synchronizes; it saves and sends
 * cache and Redis notifications only when the warranty changed. For many hosts, it splits the list
 * into chunks that run concurrently over one shared client, then bulk-saves each selected warranty
 * and host and notifies each host. Reset runs the forced selection sequentially. The per-warranty
 * step records every outcome on the entity, catching exceptions raised inside it instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.Warranty;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.HostNotification;
using Vallalin.SharedLogic.Types;
using log4net;
using Wibs;
using WarrantyEntity = Vallalin.Dal.DB.Entities.WarrantyEntity;

namespace Vallalin.SharedLogic.Warranty
{
    internal class HostWarrantySynchronizer : IHostWarrantySynchronizer
    {
        /// <summary>
        /// Target number of concurrent chunks in SynchronizeAllAsync; because chunk size is rounded
        /// down, the actual number can be larger.
        /// </summary>
        private const int SYNCHRONIZATION_TASK_COUNT = 10;
        
        private readonly HostRepository _hostRepository;
        private readonly IWarrantyConfiguration _warrantyConfiguration;
        private readonly LicenseService _licenseService;
        private readonly CacheInvalidationInitiatorService _cacheInvalidationInitiatorService;
        private readonly IWarrantyRepository _warrantyRepository;
        private readonly HostRedisNotificationService _hostRedisNotificationService;
        private readonly HostService _hostService;

        private static readonly ILog Log = LogManager.GetLogger(typeof(HostWarrantySynchronizer));

        public HostWarrantySynchronizer(
            HostRepository hostRepository,
            IWarrantyConfiguration warrantyConfiguration,
            LicenseService licenseService,
            CacheInvalidationInitiatorService cacheInvalidationInitiatorService,
            IWarrantyRepository warrantyRepository,
            HostRedisNotificationService hostRedisNotificationService,
            HostService hostService)
        {
            _hostRepository = hostRepository;
            _warrantyConfiguration = warrantyConfiguration;
            _licenseService = licenseService;
            _cacheInvalidationInitiatorService = cacheInvalidationInitiatorService;
            _warrantyRepository = warrantyRepository;
            _hostRedisNotificationService = hostRedisNotificationService;
            _hostService = hostService;
        }

        public async Task SynchronizeAsync(int hostId)
        {
            Log.Debug($"Start warranty synchronization for host '{hostId}'");
            
            var host = await _hostRepository.FindOneWithWarranty(hostId);

            if (host == null)
            {
                throw new VallalinNotFoundException($"Host with id {hostId} not found");
            }

            // Snapshot taken before synchronization mutates host.Warranty in place, so the
            // comparison below can tell whether anything changed.
            var oldWarranty = host.Warranty?.Clone();

            // The client is null when no WIBS address is configured; using skips disposal of null,
            // and synchronization then records an unsuccessful result.
            using var client = GetWibsClient();

            await SynchronizeInternalAsync(client, host);

            // host.Warranty is non-null here because synchronization creates it when missing.
            if (!host.Warranty.Equals(oldWarranty))
            {
                // The warranty is saved first so its Id exists before it is copied into the host's
                // WarrantyId.
                await _warrantyRepository.SaveAsync(host.Warranty);
                  
                host.WarrantyId = host.Warranty.Id;

                await _hostRepository.Save(host);

                _cacheInvalidationInitiatorService.NotifyHostMaintenance();
                _cacheInvalidationInitiatorService.NotifyHostConfigurationChanged();
                _hostRedisNotificationService.NotifyHostUpdated(host.Id);
                
                Log.Debug($"Warranty updated for host '{hostId}'");
            }

            Log.Debug($"Complete warranty synchronization for host '{hostId}'. " +
                      $"Warranty serial number - '{host.Warranty.SerialNumber}'");
        }

        public async Task SynchronizeAllAsync(DateTime beforeUtc, string token = null, bool force = false)
        {
            var hosts = (await _hostRepository.GetAllRequireWarrantySynchronizationAsync(beforeUtc, force))
                .ToArray();

            if (hosts.Any())
            {
                // One client is shared by all chunk tasks and is disposed only after every task
                // and the bulk save have finished.
                using var client = GetWibsClient();
                
                var hostChunks = GetHostChunksByCount(hosts, SYNCHRONIZATION_TASK_COUNT);

                // Chunks run concurrently, while hosts within a chunk run one after another; the
                // same token, possibly null, goes to every host.
                var tasks = hostChunks.Select(hs => SynchronizeInternalAsync(hs, client, token))
                    .ToArray();

                await Task.WhenAll(tasks);

                // Every selected host is saved and notified, with no check on whether its warranty
                // changed.
                await BulkSaveAndNotify(hosts);
            }
        }

        public async Task Reset()
        {
            // Forced selection up to now. Unlike SynchronizeAllAsync, it processes hosts one at a
            // time and passes no token, so each host's synchronization fetches the support token
            // itself.
            var hosts = (await _hostRepository.GetAllRequireWarrantySynchronizationAsync(DateTime.UtcNow, true)
                    .ConfigureAwait(false))
                .ToArray();

            if (hosts.Any())
            {
                using var client = GetWibsClient();
                
                await SynchronizeInternalAsync(hosts, client);

                await BulkSaveAndNotify(hosts);
            }
        }

        /// <summary>
        /// Ensures the host has a warranty and copies the host's serial number into it every time,
        /// then reads the collector status. This read sits outside the catch of the overload called
        /// next, so its exceptions reach the caller.
        /// </summary>
        private async Task SynchronizeInternalAsync(WibsClient client, HostEntity host, string token = null)
        {
            host.Warranty ??= new WarrantyEntity
            {
                SerialNumber = host.SerialNumber
            };
            host.Warranty.SerialNumber = host.SerialNumber;

            var hostPollingStatus = await _hostService.GetCollectorStatus(host)
                .ConfigureAwait(false);

            await SynchronizeInternalAsync(client, hostPollingStatus.Status, host.Warranty, token);
        }

        /// <summary>
        /// Checks run in order: missing client, missing token, serial number format, then the
        /// remote request and whether the warranty is active. Each early exit and any caught
        /// exception mark the entity as not up to date, with the current time. Only an active
        /// warranty fills in the dates, plan and program id.
        /// </summary>
        public async Task SynchronizeInternalAsync(
            WibsClient client, 
            string hostStatus, 
            WarrantyEntity warranty, 
            string token = null)
        {
            var nowUtc = DateTime.UtcNow;

            try
            {
                if (client == null)
                {
                    // A missing client leaves both message fields empty.
                    SetUnsuccessfullySyncResult("", "", nowUtc, warranty);
                    return;
                }

                // A caller's token is used as given; only a null token triggers a lookup, and a
                // blank one ends as unsuccessful.
                token ??= await _licenseService.GetSupportTokenAsync();
                if (string.IsNullOrWhiteSpace(token))
                {
                    SetUnsuccessfullySyncResult("", "", nowUtc, warranty);
                    return;
                }

                if (!WarrantySerialNumberValidator.Validate(warranty.SerialNumber))
                {
                    var invalidSerialNumber = true;
                    
                    // A serial that fails the format check is still sent to the request when it is
                    // null and the host status is NotMonitored, compared ignoring case.
                    if (warranty.SerialNumber is null &&
                        string.Equals(hostStatus, HostStatus.NotMonitored.ToString("G"),
                            StringComparison.InvariantCultureIgnoreCase))
                    {
                        invalidSerialNumber = false;
                    }

                    if (invalidSerialNumber)
                    {
                        SetUnsuccessfullySyncResult(
                            "Для данного устройства функция недоступна",
                            "Для данного устройства функция недоступна",
                            nowUtc,
                            warranty);
                        return;
                    }
                }

                var warrantyData = await GetWarrantyAsync(client, warranty.SerialNumber, token);

                if (!warrantyData.IsWarrantyActive)
                {
                    SetUnsuccessfullySyncResult("Гарантия истекла", "Функция неактивна", nowUtc, warranty);
                    return;
                }

                SetSuccessfullySyncResult(warrantyData, nowUtc, warranty);
            }
            catch (Exception e)
            {
                // The split between integration errors and other failures only shapes the log
                // text; the entity gets the same messages in both cases.
                var msg = e is WibsIoException or WibsTokenException
                    ? "Не настроена интеграция со службой технической поддержки"
                    : "Не удалось получить информацию о гарантийном плане устройства";
                Log.Warn($"Failed to get warranty for  {warranty.SerialNumber}: {msg}");
                
                SetUnsuccessfullySyncResult("Выполняется определение гарантийного плана", "Функция неактивна", nowUtc, warranty);
            }
        }

        private List<IList<HostEntity>> GetHostChunksByCount(IList<HostEntity> hosts, int chunkCount)
        {
            if (hosts.Count > chunkCount)
            {
                // Size is rounded down: 25 hosts over 10 chunks gives size 2 and thus 13 chunks,
                // while 10 or fewer hosts stay in one chunk. Since Count exceeds chunkCount here,
                // the size is at least 1, which GetHostChunksBySize needs in order to advance.
                var chunkSize = hosts.Count / chunkCount;

                return GetHostChunksBySize(hosts, chunkSize);
            }

            return new List<IList<HostEntity>> { hosts };
        }

        private List<IList<HostEntity>> GetHostChunksBySize(IList<HostEntity> hosts, int chunkSize)
        {
            var skip = 0;

            var chunks = new List<IList<HostEntity>>();

            // Takes slices of chunkSize in list order; the last slice may be shorter, so 25 hosts
            // at size 2 end with a single host.
            while (skip < hosts.Count)
            {
                var chunk = hosts.Skip(skip).Take(chunkSize);

                chunks.Add(chunk.ToList());

                skip += chunkSize;
            }

            return chunks;
        }

        private async Task SynchronizeInternalAsync(IList<HostEntity> hosts, WibsClient client, string token = null)
        {
            foreach (var host in hosts)
            {
                await SynchronizeInternalAsync(client, host, token);
            }
        }

        /// <summary>
        /// Success clears both message fields, so earlier failure texts do not linger.
        /// </summary>
        private void SetSuccessfullySyncResult(Wibs.Warranty warrantyData, DateTime nowUtc, WarrantyEntity warranty)
        {
            warranty.FinishDate = warrantyData.WarrantyFinishDate;
            warranty.StartDate = warrantyData.WarrantyStartDate;
            warranty.Plan = warrantyData.WarrantyName;
            warranty.ProgramId = warrantyData.WarrantyProgramId;

            warranty.UpToDate = true;
            warranty.LastSynchronizeDate = nowUtc;

            warranty.Warranty = "";
            warranty.CallHome = "";
        }

        private static async Task<Wibs.Warranty> GetWarrantyAsync(WibsClient client, string serialNumber, string token)
        {
            var warranty = await client.GetWarrantyAsync(serialNumber, token);

            return warranty;
        }

        /// <summary>
        /// Failure keeps the previous dates, plan and program id; it only replaces the messages,
        /// clears UpToDate and records the attempt time.
        /// </summary>
        private void SetUnsuccessfullySyncResult(string warranty, string callHome, DateTime nowUtc,
            WarrantyEntity warrantyEnt)
        {
            Log.Warn(warranty);

            warrantyEnt.Warranty = warranty;
            warrantyEnt.CallHome = callHome;

            warrantyEnt.UpToDate = false;
            warrantyEnt.LastSynchronizeDate = nowUtc;
        }

        /// <summary>
        /// Returns null rather than throwing when the address is missing; the per-warranty checks
        /// handle that case.
        /// </summary>
        private WibsClient GetWibsClient()
        {
            return _warrantyConfiguration.WibsAddress != null
                ? new WibsClient(_warrantyConfiguration.WibsAddress)
                : null;
        }

        /// <summary>
        /// Warranties are saved before hosts so each host can take its warranty's Id, and Redis
        /// notifications follow only after both saves.
        /// </summary>
        private async Task BulkSaveAndNotify(HostEntity[] hosts)
        {
            await _warrantyRepository.SaveAsync(hosts.Select(x => x.Warranty).ToList())
                .ConfigureAwait(false);
            foreach (var host in hosts)
            {
                // The warranties have their ids now; only WarrantyId writes the host's column.
                host.WarrantyId = host.Warranty.Id;
            }

            await _hostRepository.SaveAsync(hosts.ToList(), false)
                .ConfigureAwait(false);

            foreach (var host in hosts)
            {
                _hostRedisNotificationService.NotifyHostUpdated(host.Id);
            }
        }
    }
}
