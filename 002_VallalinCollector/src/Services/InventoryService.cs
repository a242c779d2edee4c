/*
 * Decides per host whether inventory data should be collected, and caches collected data together
 * with its UTC save time. A per-host map holds the last reported status plus a dirty flag. Callers
 * report status through UpdateStatusFor, host Add or Update events mark tracked hosts dirty, and a
 * Delete event drops the entry. ShouldCollectInventoryData reads and clears that flag, then falls
 * back to checking the repository. The class is registered as a single instance, so the map is
 * shared by all callers.
 */
using System.Collections.Concurrent;
using Vallalin.SharedLogic.Services.HostNotification;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Memory.Repositories;
using Vallalin.Inventory.Data;

namespace Vallalin.Collector.Services;

internal class InventoryService
{
    private readonly InventoryRepository _inventoryRepository;
    /// <summary>
    /// Keyed by host id; entries are replaced rather than mutated, since HostStatusEx has no
    /// setters.
    /// </summary>
    private readonly ConcurrentDictionary<int, HostStatusEx> _hostIdAndStatus = new();
    
    private class CollectedDeviceDataEx
    {
        public CollectedDeviceData Data { get; }
        public DateTime CollectTimeUtc { get; }

        public CollectedDeviceDataEx(CollectedDeviceData data)
        {
            Data = data;
            // SaveInventoryData constructs this just before storing, so the stamp marks the save
            // time.
            CollectTimeUtc = DateTime.UtcNow;
        }
    }

    private class HostStatusEx
    {
        public HostStatus HostStatus { get; }
        public bool IsDirty { get; }

        public HostStatusEx(HostStatus status, bool isDirty)
        {
            HostStatus = status;
            IsDirty = isDirty;
        }
    }

    public InventoryService(InventoryRepository inventoryRepository, HostRedisSubscriptionService hostSubscriptionService)
    {
        _inventoryRepository = inventoryRepository;

        hostSubscriptionService.HostActionExecuted += OnHostActionExecuted;
    }

    public bool ShouldCollectInventoryData(HostEntity host)
    {
        var shouldCollect = false;
        // A host with no entry is collected, which covers the first check and hosts removed by a
        // Delete event.
        if(_hostIdAndStatus.TryGetValue(host.Id, out var prevStatus))
        {
            if (prevStatus.IsDirty)
            {
                // Clears the dirty flag as it answers yes, so one Add or Update event triggers one
                // collection.
                _hostIdAndStatus.AddOrUpdate(host.Id, 
                    i => new HostStatusEx(prevStatus.HostStatus, false), 
                    (i, prev) => new HostStatusEx(prevStatus.HostStatus, false));
                shouldCollect = true;
            }
            else
            {
                // True for NotResponding, Unauthorized, ConnectionRefused, Unknown or Disabled;
                // any other last status leaves the decision to the stored-data check below.
                if (!(prevStatus.HostStatus != HostStatus.NotResponding  &&
                    prevStatus.HostStatus != HostStatus.Unauthorized   &&
                    prevStatus.HostStatus != HostStatus.ConnectionRefused &&
                    prevStatus.HostStatus != HostStatus.Unknown) ||
                    prevStatus.HostStatus == HostStatus.Disabled)
                {
                    shouldCollect = true;
                }
            }
        }
        else
        {
            shouldCollect = true;
        }

        if (!shouldCollect)
        {
            // For example, a clean host whose status is outside that list is collected only when
            // the repository holds no data for it.
            shouldCollect = GetInventoryData(host) == null;
        }

        return shouldCollect;
    }

    public void UpdateStatusFor(HostEntity host, HostStatus newStatus)
    {
        // A new entry starts clean, and an existing one keeps its dirty flag, so a status report
        // does not cancel a pending re-collection.
        _hostIdAndStatus.AddOrUpdate(host.Id, _ => new HostStatusEx(newStatus, false), 
            (_, ex) => new HostStatusEx(newStatus, ex.IsDirty));
    }

    public void SaveInventoryData(HostEntity host, CollectedDeviceData inventoryData)
    {
        var exData = new CollectedDeviceDataEx(inventoryData);
        _inventoryRepository.Save(host.Id.ToString(), exData);
    }

    public CollectedDeviceData GetInventoryData(HostEntity host)
    {
        var exData = _inventoryRepository.Get<CollectedDeviceDataEx>(host.Id.ToString());
        return exData?.Data;
    }

    public DateTime? GetInventoryDataTimestamp(HostEntity host)
    {
        var exData = _inventoryRepository.Get<CollectedDeviceDataEx>(host.Id.ToString());
        return exData?.CollectTimeUtc;
    }

    public void MakeDirty(int hostId)
    {
        // Untracked hosts are ignored because they are collected anyway on the next check.
        if (_hostIdAndStatus.TryGetValue(hostId, out var prevStatus))
        {
            _hostIdAndStatus.AddOrUpdate(hostId, 
                i => new HostStatusEx(prevStatus.HostStatus, true), 
                (i, prev) => new HostStatusEx(prevStatus.HostStatus, true));
        }
    }

    private Task OnHostActionExecuted(HostActionEventArgs arg)
    {
        switch (arg.Action)
        {
            case HostAction.Delete:
                _hostIdAndStatus.TryRemove(arg.HostId, out _);
                break;
            case HostAction.Add:
            case HostAction.Update:
                // Only hosts already in the map are flagged, as in MakeDirty.
                if (_hostIdAndStatus.TryGetValue(arg.HostId, out var prevStatus))
                {
                    _hostIdAndStatus.AddOrUpdate(arg.HostId,
                        i => new HostStatusEx(prevStatus.HostStatus, true),
                        (i, prev) => new HostStatusEx(prevStatus.HostStatus, true));
                }

                break;
        }

        return Task.CompletedTask;
    }
}
