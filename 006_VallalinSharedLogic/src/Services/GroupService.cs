/*
 * Creates, updates, deletes and reads groups of hosts, and keeps each host's rack fields in step
 * when the group's type name matches the rack constant (case-insensitive). Create and UpdateGroup
 * both resolve the group type and then run UpdateGroupHosts before the group is saved.
 * UpdateGroupHosts loads each listed host and keeps those that pass the type check. For racks, it
 * also takes those hosts out of other rack groups, stamps their RackId, and clears RackId and
 * PositionInRack on hosts dropped from the rack. Rack membership changes and deletions are
 * followed by one maintenance cache notification plus one update notification per affected host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Types;
using Vallalin.Dal.Comparers;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.Group;
using Vallalin.Dal.Repositories.GroupType;
using Vallalin.Dal.Repositories.Host;
using Vallalin.SharedLogic.Services.HostNotification;
using static Vallalin.SharedLogic.Telemetry.Tracing;
using Vallalin.SharedLogic.Types;
using Telemetry.Api;
using ValueType = Vallalin.Common.Enums.ValueType;

namespace Vallalin.SharedLogic.Services;

public class GroupService
{
    private readonly GroupRepository _groupRepository;
    private readonly GroupTypeRepository _groupTypeRepository;
    private readonly IHostRepository _hostRepository;
    private readonly CacheInvalidationInitiatorService _cacheInvalidationInitiatorService;
    /// <summary>
    /// Sends per-host update notifications, one call per affected host id, always after the
    /// maintenance notification.
    /// </summary>
    private readonly HostRedisNotificationService _hostRedisNotificationService;

    public GroupService(
        GroupRepository groupRepository,
        GroupTypeRepository groupTypeRepository,
        IHostRepository hostRepository,
        CacheInvalidationInitiatorService cacheInvalidationInitiatorService,
        HostRedisNotificationService hostRedisNotificationService)
    {
        _groupRepository = groupRepository;
        _groupTypeRepository = groupTypeRepository;
        _hostRepository = hostRepository;
        _cacheInvalidationInitiatorService = cacheInvalidationInitiatorService;
        _hostRedisNotificationService = hostRedisNotificationService;
    }

    /// <summary>
    /// The read methods hand straight to the group repository with no tracing, checks or mapping.
    /// </summary>
    public Task<IList<GroupEntity>> GetGroups(ISet<int> groupIds)
    {
        return _groupRepository.GetGroups(groupIds);
    }

    public Task<GroupEntity> GetGroup(long groupId)
    {
        return _groupRepository.Get(groupId);
    }

    public Task<IList<GroupEntity>> GetAll()
    {
        return _groupRepository.GetAll();
    }

    public Task<IList<GroupEntity>> GetByHost(int hostId)
    {
        return _groupRepository.GetByHost(hostId);
    }

    /// <summary>
    /// UpdateGroupHosts runs while the new group has not been saved, so the RackId it stamps uses
    /// the pre-save Id; this is why the stamping is repeated after the save.
    /// </summary>
    public async Task<GroupEntity> Create(GroupModel model)
    {
        using var activity = Activity.Source.StartActivity(this);

        // The type is resolved here and an unknown type throws before any host is looked up.
        var groupEntity = await CreateGroupEntity(model);

        await UpdateGroupHosts(model, groupEntity);
        await _groupRepository.Save(groupEntity);
        // The new group's id exists only after the save, so a rack's hosts get their RackId then.
        if (string.Equals(groupEntity.GroupType.Name, GroupConstants.Rack, StringComparison.InvariantCultureIgnoreCase))
        {
            // The set is rebuilt from Hosts because UpdateHostRackId takes a HashSet; its change
            // flag is ignored here, so this second pass sends no notifications.
            await UpdateHostRackId(groupEntity, groupEntity.Hosts.ToHashSet());
        }

        return groupEntity;
    }

    /// <summary>
    /// This is a partial update only for Name and Description, where null keeps the stored value.
    /// The group type and the host list are always replaced, so a null HostIdList empties the
    /// group.
    /// </summary>
    public async Task<GroupEntity> UpdateGroup(GroupModel model)
    {
        using var activity = Activity.Source.StartActivity(this);

        var group = await _groupRepository.Get(model.Id);
        if (group != null)
        {
            // Attributes are applied while group.GroupType is still the stored type, so rack-only
            // attribute creation follows the type from before this update.
            UpdateGroupAttributesValues(group, model);

            if (model.Name != null)
            {
                group.Name = model.Name;
            }

            if (model.Description != null)
            {
                group.Description = model.Description;
            }

            // The model's GroupType enum value is used directly as the group-type id; an unknown
            // id throws before anything is saved.
            var groupType = await _groupTypeRepository.Get((int)model.GroupType);
            if (groupType == null)
            {
                throw new VallalinBadRequestException("Invalid group type");
            }

            group.GroupType = groupType;
            // Hosts are validated against the newly assigned type, because the assignment comes
            // first.
            await UpdateGroupHosts(model, group);
            await _groupRepository.Save(group);
        }
        else
        {
            throw new VallalinNotFoundException($"Group with id {model.Id} not found");
        }

        return group;
    }

    /// <summary>
    /// Each member host is saved even for non-rack groups, where nothing on it was changed; for
    /// racks the save persists the cleared RackId and PositionInRack.
    /// </summary>
    public async Task<GroupEntity> Delete(int groupId)
    {
        var group = await _groupRepository.Get(groupId);
        if (group != null)
        {
            foreach (var groupHost in group.Hosts)
            {
                if (group.GroupType != null
                    && string.Equals(
                        group.GroupType.Name,
                        GroupConstants.Rack,
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    groupHost.RackId = null;
                    groupHost.PositionInRack = null;
                }

                await _hostRepository.Save(groupHost);
            }

            await _groupRepository.Delete(group);

            //In any case, we want to avoid possible race conditions
            _cacheInvalidationInitiatorService.NotifyHostMaintenance();

            // Notifications go to the hosts held in the loaded group's Hosts collection, after the
            // delete.
            foreach (var host in group.Hosts)
            {
                _hostRedisNotificationService.NotifyHostUpdated(host.Id);
            }

            return group;
        }

        throw new VallalinNotFoundException($"Group with id={groupId} not found");
    }

    /// <summary>
    /// Replaces group.Hosts with the hosts named in the model but does not save the group itself;
    /// the caller does. A missing host id throws, while a host that fails the type check is left
    /// out without error.
    /// </summary>
    private async Task UpdateGroupHosts(GroupModel model, GroupEntity group)
    {
        var hostList = model.HostIdList ?? new List<int>();

        var groupHosts = new HashSet<HostEntity>();
        // The flag compares only counts, so members {1,2} replaced by ids [2,3] start as unchanged
        // and can only become changed through the rack steps.
        bool changed = hostList.Count != group.Hosts.Count;

        if (hostList.Count > 0)
        {
            foreach (var id in hostList)
            {
                var host = await _hostRepository.FindOne(id);
                if (host != null)
                {
                    if (GroupHostValidator.ValidateGroupHostType(host, group.GroupType))
                    {
                        groupHosts.Add(host);
                    }
                }
                else
                {
                    throw new VallalinBadRequestException($"Host with ID {id} does not exist");
                }
            }

            // The rack checks run only for a non-empty list; an empty rack list skips them and
            // goes straight to the removal step below.
            if (string.Equals(group.GroupType.Name, GroupConstants.Rack, StringComparison.InvariantCultureIgnoreCase))
            {
                if (!RackValidationService.ValidateHosts(groupHosts))
                {
                    throw new VallalinBadRequestException("Some hosts are placed in same positions");
                }

                // Compound assignment always evaluates its right side, so both the removal from
                // other racks and the RackId stamping run even when changed is already true.
                changed |= await RemoveRackHostFromAnother(group, groupHosts);

                changed |= await UpdateHostRackId(group, groupHosts);

                if (changed)
                {
                    //Update cache data
                    _cacheInvalidationInitiatorService.NotifyHostMaintenance();

                    // Only hosts kept in the group are notified here; dropped hosts are handled in
                    // the removal block below.
                    foreach (var host in groupHosts)
                    {
                        _hostRedisNotificationService.NotifyHostUpdated(host.Id);
                    }
                }
            }
        }

        // Removal compares by Id, not by reference; members {1,2,3} with model ids [2,3,4] give
        // removed [1].
        var removedHosts = group.Hosts.Where(h => groupHosts.All(x => x.Id != h.Id)).ToList();
        // For a new group, Hosts starts empty, so this block never runs during Create.
        if (removedHosts.Count > 0
            && group.GroupType != null
            && string.Equals(group.GroupType.Name, GroupConstants.Rack, StringComparison.InvariantCultureIgnoreCase))
        {
            foreach (var removedHost in removedHosts)
            {
                removedHost.RackId = null;
                removedHost.PositionInRack = null;
                // Each dropped host is saved on its own before any notification is sent.
                await _hostRepository.Save(removedHost);
            }

            _cacheInvalidationInitiatorService.NotifyHostMaintenance();

            foreach (var removedHost in removedHosts)
            {
                _hostRedisNotificationService.NotifyHostUpdated(removedHost.Id);
            }
        }

        group.Hosts = groupHosts;
    }

    /// <summary>
    /// Guid comes from the model when given, otherwise a fresh one; Hosts starts empty so
    /// UpdateGroupHosts sees no prior members.
    /// </summary>
    private async Task<GroupEntity> CreateGroupEntity(GroupModel model)
    {
        var groupType = await _groupTypeRepository.Get((int)model.GroupType);
        if (groupType == null)
        {
            throw new VallalinBadRequestException("Invalid group type");
        }

        var group = new GroupEntity
        {
            Name = model.Name,
            Guid = model.Guid ?? Guid.NewGuid(),
            Description = model.Description,
            Hosts = new HashSet<HostEntity>(),
            GroupType = groupType
        };
        var attributes = CreateGroupAttributes(group, model);
        group.Attributes = attributes;
        return group;
    }

    /// <summary>
    /// Non-rack groups get no attributes, and any attributes in the model are ignored.
    /// </summary>
    private List<GroupAttributeEntity> CreateGroupAttributes(GroupEntity group, GroupModel model)
    {
        if (string.Equals(
            GroupConstants.Rack,
            group.GroupType.Name,
            StringComparison.InvariantCultureIgnoreCase))
        {
            return CreateRackAttributes(group, model);
        }

        return new List<GroupAttributeEntity>();
    }

    /// <summary>
    /// Always yields exactly two attributes, units and input power, whatever the model holds. Input
    /// power is parsed as long and re-formatted, so "0150" is stored as "150". A present entry with
    /// a null or non-integer value makes long.Parse throw, and an absent entry stores a null value.
    /// </summary>
    private List<GroupAttributeEntity> CreateRackAttributes(GroupEntity group, GroupModel model)
    {
        var result = new List<GroupAttributeEntity>();
        var modelAttributes = model.Attributes ?? new List<GroupAttributeModel>();

        // Units fall back to the default only when the entry is absent or its Value is null; an
        // empty string is kept as is.
        result.Add(
            new GroupAttributeEntity
            {
                Group = group,
                Name = GroupConstants.GroupAttributeUnits,
                Type = ValueType.Single.ToString("G"),
                Value = modelAttributes.FirstOrDefault(
                    x => string.Equals(
                        x.Name,
                        GroupConstants.GroupAttributeUnits,
                        StringComparison.InvariantCultureIgnoreCase))?.Value
                    ?? GroupConstants.GroupAttributeUnitsValue
            });

        var inputPowerInWatts = modelAttributes.FirstOrDefault(
            x => string.Equals(
                x.Name,
                GroupConstants.GroupAttributeInputPowerInWatts,
                StringComparison.InvariantCultureIgnoreCase));

        result.Add(
            new GroupAttributeEntity
            {
                Group = group,
                Name = GroupConstants.GroupAttributeInputPowerInWatts,
                Type = ValueType.Value.ToString("G"),
                Value = inputPowerInWatts == null ? null : long.Parse(inputPowerInWatts.Value).ToString()
            });

        return result;
    }

    /// <summary>
    /// A null Attributes list leaves every attribute untouched. A model attribute that matches an
    /// existing one overwrites its value; an unmatched one creates an attribute only for a rack and
    /// only for the two known names, and is otherwise ignored. New attributes are added after the
    /// loop, so lookups match only attributes that existed before the call.
    /// </summary>
    private void UpdateGroupAttributesValues(GroupEntity group, GroupModel model)
    {
        if (model.Attributes != null)
        {
            var newAttributes = new List<GroupAttributeEntity>();
            foreach (var modelAttribute in model.Attributes)
            {
                // Matching is by attribute Id, then by name, so a model attribute without a known Id
                // sets the group's attribute of that name.
                var groupAttribute = group.Attributes.FirstOrDefault(x => x.Id == modelAttribute.Id)
                    ?? group.Attributes.FirstOrDefault(x => string.Equals(x.Name, modelAttribute.Name, StringComparison.InvariantCultureIgnoreCase));
                if (groupAttribute != null)
                {
                    // Matched values are copied unparsed, so input power is not normalized on this
                    // path, and a null value is stored as null.
                    groupAttribute.Value = modelAttribute.Value;
                }
                else
                {
                    if (string.Equals(
                            group.GroupType.Name,
                            GroupConstants.Rack,
                            StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (string.Equals(
                            modelAttribute.Name,
                            GroupConstants.GroupAttributeUnits,
                            StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A null or empty value is replaced by the default units value.
                            newAttributes.Add(new GroupAttributeEntity
                            {
                                Group = group,
                                Name = GroupConstants.GroupAttributeUnits,
                                Type = ValueType.Single.ToString("G"),
                                Value = !string.IsNullOrEmpty(modelAttribute.Value) ?
                                         modelAttribute.Value :
                                         GroupConstants.GroupAttributeUnitsValue
                            });
                        }

                        if (string.Equals(
                            modelAttribute.Name,
                            GroupConstants.GroupAttributeInputPowerInWatts,
                            StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A null or empty value becomes "0"; otherwise the text goes through
                            // long.Parse, which throws on non-integer input.
                            newAttributes.Add(new GroupAttributeEntity
                            {
                                Group = group,
                                Name = GroupConstants.GroupAttributeInputPowerInWatts,
                                Type = ValueType.Value.ToString("G"),
                                Value = !string.IsNullOrEmpty(modelAttribute.Value) ?
                                        long.Parse(modelAttribute.Value).ToString() :
                                        (0).ToString()
                            });
                            // The normalized value is written back into the caller's model, so the
                            // model then shows the same text that was stored.
                            modelAttribute.Value = !string.IsNullOrEmpty(modelAttribute.Value) ?
                                                   long.Parse(modelAttribute.Value).ToString() :
                                                   (0).ToString();
                        }
                    }
                }
            }

            foreach (var newAttribute in newAttributes)
            {
                group.Attributes.Add(newAttribute);
            }
        }
    }

    /// <summary>
    /// Sets every host's RackId to the group's current Id and reports whether any value actually
    /// changed. For example, RackIds 5, 5 and null with group Id 5 change only the third, so it
    /// returns true. All hosts in the set are saved even when none changed.
    /// </summary>
    private async Task<bool> UpdateHostRackId(GroupEntity group, HashSet<HostEntity> groupHosts)
    {
        bool changed = false;

        //Update RackId field in host entity
        foreach (var host in groupHosts)
        {
            if (host.RackId != group.Id)
            {
                host.RackId = group.Id;
                changed = true;
            }
        }

        await _hostRepository.SaveAsync(groupHosts.ToList(), false);

        return changed;
    }

    /// <summary>
    /// Finds rack groups holding any of these hosts, strips those hosts from every rack except this
    /// group, and saves the touched racks. It returns whether any rack was touched; for example,
    /// host 7 moving from rack 2 to rack 9 removes it from rack 2 and returns true.
    /// </summary>
    private async Task<bool> RemoveRackHostFromAnother(GroupEntity group, HashSet<HostEntity> groupHosts)
    {
        // The comparer collapses a rack touched for several hosts into one entry, so each rack is
        // saved once.
        var groupsToBeUpdated = new HashSet<GroupEntity>(new GroupEntityComparer());
        var hostIds = groupHosts.Select(x => x.Id).ToHashSet();

        //Remove group host from another rack groups
        var prevRacks = await _groupRepository.FindBy(GroupConstants.Rack, hostIds).ConfigureAwait(false);

        foreach (var prevRack in prevRacks.Where(x => x.Id != group.Id))
        {
            foreach (var host in groupHosts)
            {
                if (prevRack.Hosts.Any(h => h.Id == host.Id))
                {
                    // The element to remove is looked up by Id in the rack's own collection rather
                    // than passing host, so removal works by Id regardless of which instance the
                    // collection holds.
                    prevRack.Hosts.Remove(prevRack.Hosts.First(h => h.Id == host.Id));
                    groupsToBeUpdated.Add(prevRack);
                }
            }
        }

        // The save is called even when the list is empty.
        await _groupRepository.Save(groupsToBeUpdated.ToList());

        return groupsToBeUpdated.Any();
    }
}
