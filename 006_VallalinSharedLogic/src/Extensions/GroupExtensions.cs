/*
 * Maps groups (racks) between entities, backup records and API models. The entity-to-model
 * conversion walks every host of the group, using its profile to add up maximum power and rack
 * units, and asks HostService for each polled host's collector status to count hosts per status
 * and pick an overall status. The backup conversions rebuild a GroupEntity from a group backup
 * with a group type looked up by name. They also turn a rack backup into a GroupModel that can
 * reuse an earlier model's id, GUID, hosts and attributes while overwriting its units and
 * input-power attributes.
 */
using Vallalin.Dal.Extensions;

namespace Vallalin.SharedLogic.Extensions;

using Common.ApiModels;
using Common.Enums;
using Common.Extensions;
using Dal.Backup.Entities.Dzbackup;
using Dal.Backup.Entities.Xlsx;
using Dal.DB.Entities;
using Dal.Repositories.GroupType;
using Services;
using Common.ApiModels.Host;
using Common.Types;
using Common.Profile;
using System.Linq;

public static class GroupExtensions
{
    public static async Task<GroupModel> ToModel(this GroupEntity entity, ProfileJsonDatabaseService profileService, HostService hostService)
    {
        var model = new GroupModel
        {
            Id = entity.Id,
            Description = entity.Description,
            Name = entity.Name,
            GroupType = entity.GroupType.Id,
            HostIdList = new List<int>(),
            Attributes = entity.Attributes.Select(x => x.ToModel()).ToList(),
            Guid = entity.Guid
        };

        int normalCount = 0;
        int warningCount = 0; 
        int criticalCount = 0;
        int powerOffCount = 0;
        int noDataCount = 0;
        var status = HostStatus.ОК;
        // The units attribute, matched by name ignoring case, gives the rack size; without it no
        // unit accounting is done, and int.Parse throws on a value that is not an integer.
        var totalUnitsStr = model.Attributes
            .FirstOrDefault(x => string.Equals(x.Name, GroupConstants.GroupAttributeUnits, StringComparison.InvariantCultureIgnoreCase))
            ?.Value;
        int? totalUnits = null;

        if (totalUnitsStr != null)
        {
            totalUnits = int.Parse(totalUnitsStr);
        }

        // Maps a rack position to a comma-joined list of PositionInUnit values for half-unit hosts
        // sharing that position; each distinct position later counts as one occupied unit.
        var leftRightSlots = new Dictionary<long, string>();

        foreach(var host in entity.Hosts)
        {
            model.HostIdList.Add(host.Id);

            // Hosts whose profile is not found still appear in HostIdList but add nothing to
            // power, units or the status counts.
            var profile = await profileService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);

            if (profile != null)
            {
                if (profile.Model.Power.MaxPowerInWatts != null)
                {
                    // MaxConsumedPowerInWatts stays null unless at least one profile declares a
                    // maximum power.
                    model.MaxConsumedPowerInWatts ??= 0;
                    model.MaxConsumedPowerInWatts += profile.Model.Power.MaxPowerInWatts.Value;
                }

                if (totalUnits != null && host.PositionInRack != null)
                {
                    // A form factor such as "2u" or "2U" parses to 2; modules count as 0 units. Non-half
                    // values are truncated, so 1.5 adds 1.
                    var numberOfUnits =
                        profile.Model.FormFactor.ToLower() != FormFactor.Module ?
                        double.Parse(profile.Model.FormFactor.ToLower().Replace("u", ""))
                        : 0;

                    // Exactly 0.5 units marks a half-unit device; two such hosts at rack position
                    // 5 with unit positions "a" and "b" are stored as "a,b" under key 5 and
                    // together add one unit.
                    if (numberOfUnits.CompareTo((double)0.5) != 0)
                    {
                        model.OccupiedUnits ??= 0;
                        model.OccupiedUnits += (int)numberOfUnits;
                    }
                    else
                    {
                        if (!leftRightSlots.ContainsKey(host.PositionInRack.Value))
                        {
                            leftRightSlots.Add(host.PositionInRack.Value, host.PositionInUnit);
                        }
                        else
                        {
                            leftRightSlots[host.PositionInRack.Value] += "," + host.PositionInUnit;
                        }
                    }
                }

                // Deleted hosts are never polled and never counted; a SERVICE-mode host that is
                // not deleted counts as no data.
                if (host.DeviceMode != "SERVICE" && !host.IsDeleted)
                {
                    // Hosts with this chassis type are skipped before polling and counted under no
                    // status, though their power and units were already added above.
                    if (host.Model.GetChassisType() == ChassisType.ПодключениеБезДоступа)
                    {
                        continue;
                    }

                    var hostStatus = await hostService.GetCollectorStatus(host).ConfigureAwait(false);

                    // Collector status strings are compared with the enum member names (format
                    // "G"); any other value counts as no data.
                    if (hostStatus.Status == HostStatus.ОК.ToString("G"))
                    {
                        normalCount += 1;
                    }
                    else if (hostStatus.Status == HostStatus.Предупреждение.ToString("G"))
                    {
                        warningCount += 1;
                    }
                    else if (hostStatus.Status == HostStatus.Авария.ToString("G"))
                    {
                        criticalCount += 1;
                    }
                    else if (hostStatus.Status == HostStatus.ВЫКЛ.ToString("G"))
                    {
                        powerOffCount += 1;
                    }
                    else
                    {
                        noDataCount += 1;
                    }
                }
                else
                {
                    if (!host.IsDeleted)
                    {
                        noDataCount += 1;
                    }
                }
            }
        }

        // With totalUnits 42, full-unit hosts adding 10 units and half-unit hosts on 3 positions,
        // OccupiedUnits becomes 13 and FreeUnits 29.
        if (totalUnits != null)
        {
            model.OccupiedUnits ??= 0;
            model.OccupiedUnits += leftRightSlots.Count;
            model.FreeUnits = totalUnits - model.OccupiedUnits;
        }

        // Critical outranks warning; powered-off and no-data hosts leave the status at ОК.
        if (criticalCount > 0)
        {
            status = HostStatus.Авария;
        }
        else if (warningCount > 0)
        {
            status = HostStatus.Предупреждение;
        }

        model.NormalCount = normalCount;
        model.WarningCount = warningCount;
        model.CriticalCount = criticalCount;
        model.PowerOffCount = powerOffCount;
        model.NoDataCount = noDataCount;
        model.Status = status;

        return model;
    }

    public static async Task<GroupEntity> ToEntity(this GroupBackupEntity backupEntity, GroupTypeRepository groupTypeRepository, ISet<HostEntity> hosts)
    {
        // The group type is looked up by name from the backup record.
        var groupType = await groupTypeRepository.Get(backupEntity.GroupTypeName).ConfigureAwait(false);

        var entity = new GroupEntity
        {
            Guid = backupEntity.Guid,
            Name = backupEntity.Name, 
            Description = backupEntity.Description, 
            Hosts = hosts,
            GroupType = groupType
        };

        // Attributes are converted after the entity exists so each attribute entity can be given
        // its owning group.
        entity.Attributes = backupEntity.Attributes.Select(x => x.ToEntity(entity)).ToList();

        return entity;
    }
    
    /// <summary>
    /// When previous is given, its Id, Guid, host list and attribute list are kept, and that same
    /// attribute list is changed in place below.
    /// </summary>
    public static GroupModel ToModel(this RackBackupEntity backupEntity, long groupType, GroupModel previous = null)
    {
        var entity = new GroupModel
        {
            Name = backupEntity.Name,
            Description = backupEntity.Description,
            Id = previous?.Id ?? 0,
            Guid = previous?.Guid ?? null,
            HostIdList = previous?.HostIdList ?? new(),
            Attributes = previous?.Attributes ?? new(),
            GroupType = groupType
        };

        if (backupEntity.Size != null)
        {
            // An existing units attribute, matched ignoring case in the current culture, gets the
            // new size; otherwise a new one typed Вещественный is added.
            var units = entity.Attributes
                .FirstOrDefault(x => string.Equals(x.Name, GroupConstants.GroupAttributeUnits,
                    StringComparison.CurrentCultureIgnoreCase));
            if (units != null)
            {
                units.Value = backupEntity.Size.Value.ToString();
            }
            else
            {
                units = new GroupAttributeModel
                {
                    Name = GroupConstants.GroupAttributeUnits,
                    Value = backupEntity.Size.Value.ToString(),
                    Type = ValueType.Вещественный.ToString("G")
                };
                entity.Attributes.Add(units);
            }
        }

        if (backupEntity.InputPower != null)
        {
            // The input-power attribute follows the same update-or-add rule but is typed Целый.
            var power = entity.Attributes
                .FirstOrDefault(x => string.Equals(x.Name, GroupConstants.GroupAttributeInputPowerInWatts,
                    StringComparison.CurrentCultureIgnoreCase));
            if (power != null)
            {
                power.Value = backupEntity.InputPower.Value.ToString();
            }
            else
            {
                power = new GroupAttributeModel
                {
                    Name = GroupConstants.GroupAttributeInputPowerInWatts,
                    Value = backupEntity.InputPower.Value.ToString(),
                    Type = ValueType.Целый.ToString("G")
                };
                entity.Attributes.Add(power);
            }
        }

        return entity;
    }
}
