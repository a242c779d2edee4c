/*
 * Maps sensor threshold ranges between the database entity, the API model and the backup form. A
 * range holds automatic and manual warning and critical limits plus a rule. The API side can edit
 * only the rule and the manual limits, and backups carry only those, naming the variable by a
 * global id resolved through the id map repository.
 */
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Enums;
using Vallalin.Common.Types;
using Vallalin.Dal.Backup.Entities.Dzbackup;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.IdMap;

namespace Vallalin.Dal.Extensions;

public static class SensorRangeExtensions
{
    /// <summary>
    /// The repository is optional, and without it BlockDescription stays null; entity.ApiVariable
    /// must be loaded for its description and block id.
    /// </summary>
    public static async Task<SensorRangeModel> ToModel(this SensorRangeEntity entity, IDeviceProfileRepository deviceProfileRepository = null)
    {
        ApiObjectBlockEntity block = null;
        if (deviceProfileRepository != null)
        {
            block = await deviceProfileRepository.GetApiBlockById(entity.ApiVariable.ApiObjectBlockId);
        }
        return new SensorRangeModel
        {
            Id = entity.Id,
            HostId = entity.HostId,
            BlockDescription = block?.Description,
            VarDescription = entity.ApiVariable.Description,
            Rule = entity.GetRule(),
            CriticalMinAuto = entity.CriticalMinAuto,
            CriticalMaxAuto = entity.CriticalMaxAuto,
            WarningMinAuto = entity.WarningMinAuto,
            WarningMaxAuto = entity.WarningMaxAuto,
            CriticalMinManual = entity.CriticalMinManual,
            CriticalMaxManual = entity.CriticalMaxManual,
            WarningMinManual = entity.WarningMinManual,
            WarningMaxManual = entity.WarningMaxManual,
        };
    }
        
    /// <summary>
    /// Only the rule and the manual limits are taken from the model; automatic limits, Id, HostId
    /// and the variable stay as they are.
    /// </summary>
    public static void PopulateFrom(this SensorRangeEntity entity, SensorRangeModel model)
    {
        entity.Rule = model.Rule.ToString("G");
        entity.CriticalMinManual = model.CriticalMinManual;
        entity.CriticalMaxManual = model.CriticalMaxManual;
        entity.WarningMinManual = model.WarningMinManual;
        entity.WarningMaxManual = model.WarningMaxManual;
    }

    /// <summary>
    /// Copies the rule and both limit sets, but not Id, HostId or ApiVariable.
    /// </summary>
    public static void CopyTo(this SensorRangeEntity source, SensorRangeEntity target)
    {
        target.Rule = source.Rule;
        target.CriticalMinManual = source.CriticalMinManual;
        target.CriticalMaxManual = source.CriticalMaxManual;
        target.WarningMinManual = source.WarningMinManual;
        target.WarningMaxManual = source.WarningMaxManual;
        target.CriticalMinAuto = source.CriticalMinAuto;
        target.CriticalMaxAuto = source.CriticalMaxAuto;
        target.WarningMinAuto = source.WarningMinAuto;
        target.WarningMaxAuto = source.WarningMaxAuto;
    }

    /// <summary>
    /// Returns the range to the Auto rule and clears the manual limits; automatic limits are kept.
    /// </summary>
    public static void Reset(this SensorRangeEntity range)
    {
        range.Rule = MonitoringRule.Auto.ToString("G");
        range.CriticalMinManual = null;
        range.CriticalMaxManual = null;
        range.WarningMinManual = null;
        range.WarningMaxManual = null;
    }

    /// <summary>
    /// The variable's numeric id is looked up in the id map and saved as its global unique id;
    /// automatic limits are not saved.
    /// </summary>
    public static async Task<RangeBackupEntity> ToBackupEntity(this SensorRangeEntity range, IIdMapRepository idMapRepository)
    {
        var idMapEntity = await idMapRepository.GetAsync(range.ApiVariable.Id, Common.Types.EntityTypeId.Variable)
            .ConfigureAwait(false);

        var rangeBackupEntity = new RangeBackupEntity
        {
            VariableGlobalName = idMapEntity.GlobalUniqueId,
            Rule = range.GetRule(),
            WarningMinManual = range.WarningMinManual,
            WarningMaxManual = range.WarningMaxManual,
            CriticalMinManual = range.CriticalMinManual,
            CriticalMaxManual = range.CriticalMaxManual,
        };
        return rangeBackupEntity;
    }

    /// <summary>
    /// Reverses the mapping: the global name resolves through the id map to a numeric id, which is
    /// cast to int to load the variable. The range is tied to hostId, and automatic limits stay at
    /// their defaults.
    /// </summary>
    public static async Task<SensorRangeEntity> ToEntity(this RangeBackupEntity rangeBackup,
        IIdMapRepository idMapRepository, IDeviceProfileRepository deviceProfileRepository, int hostId)
    {
        var variableIdMap = await idMapRepository.GetAsync(rangeBackup.VariableGlobalName).ConfigureAwait(false);
        var variable = await deviceProfileRepository.GetApiVariableById((int)variableIdMap.NumericId).ConfigureAwait(false);
        return new SensorRangeEntity
        {
            ApiVariable = variable,
            Rule = rangeBackup.Rule.ToString("G"),
            HostId = hostId,
            WarningMinManual = rangeBackup.WarningMinManual,
            WarningMaxManual = rangeBackup.WarningMaxManual,
            CriticalMinManual = rangeBackup.CriticalMinManual,
            CriticalMaxManual = rangeBackup.CriticalMaxManual,
        };
    }
}
