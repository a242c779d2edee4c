/*
 * Wraps the data repositories behind one object that logs each change to the console and applies
 * it. The Update methods share one pattern: load the entity, pass it to a caller-supplied Action
 * that changes it, then save it. UpdateDatabase drives a full run: it merges the report records of
 * a model and a profile inspection, drops those marked skippable, and runs the rest tier by tier
 * in ascending order. Each record's UpdateCommand receives this updater and calls back into its
 * public methods to do the actual work.
 */
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.DeviceModelAttribute;
using Vallalin.Dal.Repositories.DeviceModelImage;
using Vallalin.Dal.Repositories.DeviceModelParameter;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.HostAttribute;
using Vallalin.Dal.Repositories.IdMap;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.SensorRange;
using Vallalin.Inventory.Extensions;
using Vallalin.Inventory.Validation.VallalinDb.Inspections;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.Inventory.Validation.VallalinDb
{
    public class DbUpdater
    {
        private readonly DeviceModelRepository _modelRepository;
        private readonly DeviceModelAttributeRepository _deviceModelAttributeRepository;
        private readonly DeviceProfileRepository _deviceProfileRepository;
        private readonly DeviceModelParameterRepository _deviceModelParameterRepository;
        private readonly IDeviceModelImageRepository _deviceModelImageRepository;
        private readonly HostRepository _hostRepository;
        private readonly SensorRangeRepository _sensorRangeRepository;
        private readonly HostAttributeRepository _hostAttributeRepository;
        private readonly IIdMapRepository _idMapRepository;

        public DbUpdater(DeviceModelRepository modelRepository, DeviceModelAttributeRepository deviceModelAttributeRepository, 
            DeviceProfileRepository deviceProfileRepository,DeviceModelParameterRepository deviceModelParameterRepository,
            IDeviceModelImageRepository deviceModelImageRepository,HostRepository  hostRepository, SensorRangeRepository sensorRangeRepository,
            HostAttributeRepository hostAttributeRepository, IIdMapRepository idMapRepository)
        {
            _modelRepository = modelRepository;
            _deviceModelAttributeRepository = deviceModelAttributeRepository;
            _deviceProfileRepository = deviceProfileRepository;
            _deviceModelParameterRepository = deviceModelParameterRepository;
            _deviceModelImageRepository = deviceModelImageRepository;
            _hostRepository = hostRepository;
            _sensorRangeRepository = sensorRangeRepository;
            _hostAttributeRepository = hostAttributeRepository;
            _idMapRepository = idMapRepository;
        }

        public async Task InsertModelAttribute(DeviceModelAttributeEntity entity) {
            Console.WriteLine($" INSERT device_model_attribute {entity.Name}:{entity.Type} val {entity.Value}");
            await _deviceModelAttributeRepository.InsertModelAttrubute(entity);
        }

        public async Task UpdateProfileJson(int modelId, int profileId, string json) {
            await _deviceProfileRepository.UpdateProfileJsonAsync(modelId, profileId, json);
        }

        /// <summary>
        /// Object blocks are written before list blocks. Each block's Json and each of its
        /// variables' Json are serialized with Json.NET and stored by id, one awaited call at a
        /// time. Blocks and variables without an Id are not written, and neither are the variables
        /// of a block that has no Id.
        /// </summary>
        public async Task UpdateProfileJsonParts(ProfileInfo profile) {
            foreach (var b in profile.ObjectBlocks.Where(b => b.Id.HasValue))
            {
                await _deviceProfileRepository.UpdateBlockJson(b.Id.Value, JsonConvert.SerializeObject(b.Json));
                foreach (var v in b.Vars.Where(v => v.Id.HasValue))
                {
                    await _deviceProfileRepository.UpdateVarJson(v.Id.Value, JsonConvert.SerializeObject(v.Json));
                }
            }

            foreach (var b in profile.ListBlocks.Where(b => b.Id.HasValue))
            {
                await _deviceProfileRepository.UpdateBlockJson(b.Id.Value, JsonConvert.SerializeObject(b.Json));
                foreach (var v in b.Vars.Where(v => v.Id.HasValue))
                {
                    await _deviceProfileRepository.UpdateVarJson(v.Id.Value, JsonConvert.SerializeObject(v.Json));
                }
            }
        }

        /// <summary>
        /// The action runs on the entity as loaded, and only its changes are saved; nothing is
        /// written until the action returns.
        /// </summary>
        public async Task UpdateProfile(int profileId, Action<DeviceProfileEntity> action)
        {
            var profileEntity = await _deviceProfileRepository.FindOne(profileId);
            action(profileEntity);
            await _deviceProfileRepository.UpdateProfile(profileEntity);
        }

        public async Task UpdateModelAttribute(int attrId, Action<DeviceModelAttributeEntity> action) {
            Console.WriteLine($" UPDATE device_model_attribute {attrId}");
            var e = await _deviceModelAttributeRepository.GetById(attrId);
            action(e);
            await _deviceModelAttributeRepository.UpdateAttribute(e);
        }

        public async Task DeleteModelAttribute(int id)
        {
            Console.WriteLine($" DELETE device_model_attribute {id}");
            await _deviceModelAttributeRepository.DeleteById(id);
        }

        public async Task DeleteBlock(int id) {
            Console.WriteLine($" DELETE api_object_block {id}");
            await _deviceProfileRepository.DeleteBlockById(id);
        }

        public async Task DeleteVariable(int id) {
            Console.WriteLine($" DELETE api_variable {id}");
            await _deviceProfileRepository.DeleteVariableById(id);
        }

        public async Task UpdateVariable(int variableId, Action<ApiVariableEntity> action)
        {
            Console.WriteLine($" UPDATE api_variable {variableId}");
            var b = await _deviceProfileRepository.GetApiVariableById(variableId);
            action(b);
            await _deviceProfileRepository.UpdateApiVariable(b);
        }

        public async Task UpdateBlock(int blockId, Action<ApiObjectBlockEntity> action)
        {
            Console.WriteLine($" UPDATE api_block {blockId}");
            var b = await _deviceProfileRepository.GetApiBlockById(blockId);
            action(b);
            await _deviceProfileRepository.UpdateApiBlock(b);
        }

        public async Task UpdateModel(long modelId, Action<DeviceModelEntity> action) {

            Console.WriteLine($" UPDATE model {modelId}");
            var e = await _modelRepository.FindOne(modelId);
            action(e);
            await _modelRepository.UpdateModel(e);
        }

        public async Task UpdateModelJson(int modelId, string json) {
            await _modelRepository.UpdateModelJsonAsync(modelId, json);
        }

        /// <summary>
        /// The passed dmp only supplies VariableId and Index for the lookup, plus Id for the log
        /// line. The action changes the entity re-read by that pair, and that entity is what gets
        /// saved.
        /// </summary>
        public async Task UpdateDMP(DeviceModelParameterEntity dmp, Action<DeviceModelParameterEntity> action) {
            Console.WriteLine($" UPDATE device_model_parameter id {dmp.Id} var {dmp.VariableId} index {dmp.Index}");
            var e = await _deviceModelParameterRepository.FindOne(dmp.VariableId, dmp.Index);
            action(e);
            await _deviceModelParameterRepository.UpdateEntity(e);
        }

        /// <summary>
        /// Removes parameters by variable id and optional index, while the overload below removes a
        /// single parameter by its row id.
        /// </summary>
        public async Task DeleteDMP(int variableId, int? index)
        {
            Console.WriteLine($" DELETE device_model_parameter var {variableId} idx {index}");
            await _deviceModelParameterRepository.DeleteParameterByVarIdAndIndex(variableId, index);
        }

        public async Task DeleteDMP(long id)
        {
            Console.WriteLine($" DELETE device_model_parameter id {id}");
            await _deviceModelParameterRepository.DeleteParameterById(id);
        }

        /// <summary>
        /// Unlike its neighbours, this returns the repository task directly and writes nothing to
        /// the console.
        /// </summary>
        public Task DeleteHostsDMPsByBlockId(int blockId)
        {
            return _deviceModelParameterRepository.DeleteHostsParameterByBlockId(blockId);
        }

        public async Task InsertModel(DeviceModelEntity m) {

            Console.WriteLine(" INSERT model " + m.Name);
            await _modelRepository.AddModel(m);
        }

        public async Task InsertProfile(DeviceProfileEntity p)
        {

            Console.WriteLine($" INSERT profile '{p.Name}' id {p.Id} model id {p.ModelId}");
            await _deviceProfileRepository.AddProfile(p);
        }

        public async Task InsertBlock(ApiObjectBlockEntity blk)
        {
            Console.WriteLine(" INSERT block " + blk.Name);
            await _deviceProfileRepository.AddBlock(blk);
        }

        public async Task InsertVariable(ApiVariableEntity var, int blockId, int profileId)
        {
            Console.WriteLine(" INSERT variable " + var.Name);
            await _deviceProfileRepository.AddVariable(var);
        }

        /// <summary>
        /// The parameter row is added through the profile repository, not the parameter repository
        /// that the other DMP methods use.
        /// </summary>
        internal async Task InsertDMP(DeviceModelParameterEntity dbDmp, int blockId, int profileId)
        {
            Console.WriteLine($" INSERT device_model_profile id {dbDmp.Id} index {dbDmp.Index} block {blockId}");
            await _deviceProfileRepository.AddDeviceModelParameter(dbDmp);
        }

        /// <summary>
        /// Either result may be null and then contributes nothing; with both null the list is
        /// empty. Records come in a fixed order: model problems, model field differences, profile
        /// problems, profile field differences.
        /// </summary>
        public static List<DbActiveReportRecord> GetAllActiveRecords(ModelDbInspectionResult modelRes = null, 
            ProfileDbInspectionResult profileRes = null)
        {
            var actions = new List<DbActiveReportRecord>();
            if (modelRes != null)
            {
                actions.AddRange(modelRes.DbProblems);
                actions.AddRange(modelRes.DbFieldsDiffers);
            }

            if (profileRes != null)
            {
                actions.AddRange(profileRes.DbProblems);
                actions.AddRange(profileRes.DbFieldsDiffers);
            }
            return actions;
        }

        /// <summary>
        /// If either inspection reports errors, this throws before any change is made; a null
        /// result counts as having no errors.
        /// </summary>
        public async Task UpdateDatabase(InventoryLogger logger, ModelDbInspectionResult modelRes = null, ProfileDbInspectionResult profileRes = null) {

            if ((profileRes?.HasErrors ?? false) || (modelRes?.HasErrors ?? false)) throw new ApplicationException("Cannot update database due to critical issues");

            // take all problems and compose right order
            var activeRecords = GetAllActiveRecords(modelRes, profileRes);
            // The count is taken before filtering so the number of dropped skippable records can
            // be printed.
            int recordCountWithEmpties = activeRecords.Count;
            activeRecords = activeRecords.Where(a => a.CanBeSkipped == false).ToList();
            Console.WriteLine("SKIPPED steps: " + (recordCountWithEmpties - activeRecords.Count));

            // RULE 1: Tier is the number of operation. Next operation is taken only when prev operation is finished.
            var tiers = CalculateAndOrderDistinctTiers(activeRecords);

            foreach (var t in tiers)
            {
                // Where keeps the list order, so records inside a tier run in the order
                // GetAllActiveRecords produced them.
                var tierActions = activeRecords.Where(r => r.Tier == t).ToList();
                Console.WriteLine($"Update DB Tier {t}, {tierActions.Count} action(s)");
                foreach (var a in tierActions)
                {
                    // Each record is awaited before the next starts, so writes never overlap, even
                    // inside a tier.
                    await ApplyRecordToDb(a); // RULE 2: Updates in tier can be executed in any order
                }
            }
        }

        public async Task UpdateModelHostType(long modelId, int newHostTypeId)
        {
            await _modelRepository.UpdateModelsHostType(modelId, newHostTypeId);
        }

        /// <summary>
        /// The HashSet removes repeated tiers, and OrderBy sorts them with the type's default
        /// ordering. For example, records with tiers 2, 1 and 2 give the sequence 1, 2, so each
        /// tier is visited once.
        /// </summary>
        private List<DbOperationTier> CalculateAndOrderDistinctTiers(List<DbActiveReportRecord> activeRecords)
        {
            var distincTiers = new HashSet<DbOperationTier>();
            foreach (var r in activeRecords)
            {
                distincTiers.Add(r.Tier);
            }
            var orderedTiers = distincTiers.OrderBy(t => t).ToList();
            return orderedTiers;
        }

        /// <summary>
        /// The record's DbObject is printed first so the console shows which object each following
        /// repository log line belongs to. The record then decides which methods of this updater to
        /// call.
        /// </summary>
        private async Task ApplyRecordToDb(DbActiveReportRecord r)
        {
            Console.WriteLine(r.DbObject);
            await r.UpdateCommand(this);
        }

       
        public async Task CreateOrUpdateDeviceModelImage(DeviceModelImageEntity deviceModelImage)
        {
            await _deviceModelImageRepository.CreateOrUpdate(deviceModelImage);
        }

        /// <summary>
        /// Hosts are looked up through the Id of the loaded profile, not the argument directly. The
        /// sensor ranges of each host are then deleted one host at a time.
        /// </summary>
        public async Task DeleteAllRangesFromAssociatedHosts(int profileId)
        {
            var profile = await _deviceProfileRepository.FindOne(profileId);
            var hosts = await _hostRepository.GetByProfileId(profile.Id);

            foreach (var host in hosts)
            {
                await _sensorRangeRepository.DeleteAllByHostId(host.Id);
            }
        }
        /// <summary>
        /// One entity is built for every attribute and every host. For example, 3 hosts and 2
        /// attributes give 6 entities. The set of host ids and all the entities then go to the
        /// repository in a single replace call. ConfigureAwait(false) lets the code after the await
        /// resume without the captured context.
        /// </summary>
        public async Task ReCreateAllProfileAttributesFromAssociatedHosts(int dbProfileId, List<HostAttributeInfo> attributes)
        {
            var profile = await _deviceProfileRepository.FindOne(dbProfileId);
            var hosts = await _hostRepository.GetByProfileId(profile.Id);

            var hostAttributes = new List<HostAttributeEntity>();
            foreach (var host in hosts)
            {
                hostAttributes.AddRange(attributes.Select(attribute => attribute.ToEntity(host)));
            }

            await _hostAttributeRepository
                .ReplaceProfileAttributesForHosts(hosts.Select(x => x.Id).ToHashSet(), hostAttributes)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Both id_map methods return the repository task unawaited and write no console line.
        /// </summary>
        public Task AddMapIdEntry(long numericId, int typeId, string globalUniqueId)
        {
            return _idMapRepository.AddAsync(numericId, typeId, globalUniqueId);
        }
        public Task DeleteMapIdEntry(long numericId, int typeId)
        {
            return _idMapRepository.DeleteAsync(numericId, typeId);
        }

    }
}
