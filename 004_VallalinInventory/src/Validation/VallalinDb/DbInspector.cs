/*
 * Compares device models and profiles parsed from inventory JSON with their database rows, and
 * turns each difference into an inspection entry. Most entries carry a deferred UpdateCommand that
 * applies the change through an updater when it is run later. Each public Inspect overload first
 * resolves the object's global unique id through the id map. A missing entry means the object is
 * new: fresh numeric ids are taken from the shared MaxId counters, and creation commands are
 * queued for the object, its blocks, variables and parameters. An existing entry leads to
 * field-by-field checks that cascade down through blocks, variables and device model parameters.
 * All writes go through the updater given to the commands; the ids written back onto the JSON
 * objects are what later commands and nested checks rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Common.Types;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.DB.Ids;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.DeviceModelAttribute;
using Vallalin.Dal.Repositories.DeviceModelImage;
using Vallalin.Dal.Repositories.DeviceModelParameter;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.IdMap;
using Vallalin.Inventory.Data;
using Vallalin.Inventory.Parsing;
using Vallalin.Inventory.Validation.VallalinDb.Diff;
using Vallalin.Inventory.Validation.VallalinDb.Inspections;
using Newtonsoft.Json.Linq;

#nullable enable

namespace Vallalin.Inventory.Validation.VallalinDb
{
	/// <summary>
	/// Holds only repositories, which are used for reads. The MaxId passed to each Inspect call is
	/// the shared mutable state, so inspections run one after another draw consecutive ids from the
	/// same counters.
	/// </summary>
	public class DbInspector
	{
		private readonly DeviceModelRepository          _modelRepository;
		/// <summary>
		/// Used for profile rows, stored profile JSON, the profiles of a model, a profile's blocks
		/// and a block's variables, including from inside the block deletion command.
		/// </summary>
		private readonly DeviceProfileRepository        _deviceProfileRepository;
		private readonly HostRepository                 _hostRepository;
		private readonly DeviceModelAttributeRepository _deviceModelAttributeRepository;
		private readonly DeviceModelParameterRepository _deviceModelParameterRepository;
		private readonly DeviceModelImageRepository     _deviceModelImageRepository;
		/// <summary>
		/// Resolves global unique id strings to numeric ids. A null result is what marks a model or
		/// profile as new in both Inspect overloads.
		/// </summary>
		private readonly IIdMapRepository       _idMapRepository;

		public DbInspector(
				DeviceModelRepository modelRepository, 
				DeviceProfileRepository deviceProfileRepository, 
				HostRepository hostRepository, 
				DeviceModelAttributeRepository deviceModelAttributeRepository, 
				DeviceModelParameterRepository deviceModelParameterRepository, 
				DeviceModelImageRepository deviceModelImageRepository, 
				IIdMapRepository idMapRepository 
				)
		{
			_modelRepository = modelRepository;
			_deviceProfileRepository = deviceProfileRepository;
			_hostRepository = hostRepository;
			_deviceModelAttributeRepository = deviceModelAttributeRepository;
			_deviceModelParameterRepository = deviceModelParameterRepository;
			_deviceModelImageRepository = deviceModelImageRepository;
			_idMapRepository = idMapRepository;
		}

		/// <summary>
		/// Sets model.ModelId as a side effect, either from the id map or from a new maxId value,
		/// and every queued command reads it when run. With an empty model name only one critical
		/// entry is returned. The commit id is compared only when a manifest is passed.
		/// </summary>
		public async Task<ModelDbInspectionResult> Inspect(ModelInfo model, string modelPath, MaxId maxId, Database.InventoryManifest? manifest = null) {
			var res = new ModelDbInspectionResult { Source = model };
			// Without a name no global unique id can be built, so the method stops before touching
			// the id map or maxId.
			if (string.IsNullOrEmpty(model.Name)) {
				res.DbProblemsCritical.Add(new DbProblemInspection {
						DbObject = "--",
						Problem = "model name is not specified here: " + modelPath
				});
				return res;
			}

			var modelIdMap = await _idMapRepository.GetAsync(model.GetModelGlobalUniqueId()).ConfigureAwait(false);
			if (modelIdMap == null) {
				// create
				var hostType = (await _hostRepository.AllHostTypes()).SingleOrDefault(ht => string.Equals(ht.Name, model.HostType, StringComparison.InvariantCultureIgnoreCase));
				// The id is allocated now rather than inside the command, so the entries below and
				// their DbObject labels can already use it. Example: with maxId.ModelId at 120
				// this model gets 121, and the next new model in the same run gets 122.
				maxId.ModelId++;
				model.ModelId = (int)maxId.ModelId;
				res.DbProblems.Add(new DbProblemInspection {
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}]",
					Problem = "model not found in db, needs to be created", Tier = DbOperationTier.MODEL_CREATION,
					UpdateCommand = async (updater) => {

						// The entity is built inside the command, so the captured model values are
						// read when the command runs. Blocks and Slots hold the indented text of
						// the JSON properties of the same name, or null when a property is absent.
						// NetAppApi and ChassisType likewise become null when the JSON lacks them.
						var entity = new DeviceModelEntity {
							Id = model.ModelId!.Value,
							Name = model.Name,
							HostType = hostType!,
							Description = model.Description,
							DataSource = model.Data.DataSource.ToString("G"),
							HasJbods = model.HasJbods,
							NetAppApi = model.Data.NetAppInfo?.Api.ToString("G"),
							RequireLicense = model.RequireLicense,
							ChassisType = model.ChassisType?.ToString("G"),
							Blocks = model.Json["blocks"]?.ToString(Newtonsoft.Json.Formatting.Indented),
							Slots = model.Json["slots"]?.ToString(Newtonsoft.Json.Formatting.Indented),
							FormFactor = model.FormFactor,
							ShowMonitoringCard = model.ShowMonitoringCard,
						};
						// Applies the form factor through the same helper that the existing-model
						// path uses for its units,half_unit,is_blade update.
						Vallalin31DbCompatibilityChecks.UpdateFormFactor(entity, model.FormFactor);
						await updater.InsertModel(entity);
						// The map entry uses the same id as the inserted row, so the next
						// inspection takes the existing-model branch for this model.
						await updater.AddMapIdEntry(entity.Id, EntityTypeId.Model, model.GetModelGlobalUniqueId());
					}
				});
				res.DbProblems.Add(new DbProblemInspection {
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].model_json",
					Problem = "Needs to create model_json", UpdateCommand = async (updater) => {
						// Stores the raw JSON text unchanged. It relies on the device_model row
						// created by the MODEL_CREATION entry existing under model.ModelId.
						await updater.UpdateModelJson(model.ModelId!.Value, model.JsonRaw);
					}
				});
				// A new model has no attribute rows, so every attribute from the JSON is queued
				// for insertion without a comparison.
				foreach (var attr in model.Attributes)
				{
					AddDeviceModelAttribute(model.ModelId.Value, attr, res.DbProblems);
				}
				// Images are looked up under the freshly allocated id, so any image file that can
				// be read is reported unless a row already exists under that id.
				await InspectModelImages(model, modelPath, res);
				
				// A new model returns here, so none of the field comparisons below run for it.
				return res;
			}

			// An existing model reuses its mapped id and leaves maxId.ModelId unchanged.
			model.ModelId = (int)modelIdMap.NumericId;

			// check
			var dbModel = await _modelRepository.FindOne(model.ModelId.Value);
			
			await  InspectModelImages(model, modelPath, res);

			// Compared exactly: letter case counts, and null equals only null.
			if (dbModel.Description != model.Description) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
						DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].description",
						DbValue = dbModel.Description, JsonValue = model.Description, UpdateCommand = async (updater) => {
							await updater.UpdateModel(dbModel.Id, m => m.Description = model.Description);
						}
				});
			}

			// The enum is formatted with "G" and compared ignoring case, so a DB value that
			// differs from the enum name only in letter case is not reported.
			if (!string.Equals(dbModel.DataSource, model.Data.DataSource.ToString("G"), StringComparison.InvariantCultureIgnoreCase))
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].dataSource",
					DbValue = dbModel.DataSource, JsonValue = model.Data.DataSource.ToString("G"), UpdateCommand = async (updater) =>
					{
						await updater.UpdateModel(dbModel.Id, m => m.DataSource = model.Data.DataSource.ToString("G"));
					}
				});
			}

			if (dbModel.HasJbods != model.HasJbods)
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].hasJbods",
					DbValue = dbModel.HasJbods.ToString(), JsonValue = model.HasJbods.ToString(), UpdateCommand = async (updater) =>
					{
						await updater.UpdateModel(dbModel.Id, m => m.HasJbods = model.HasJbods);
					}
				});
			}

			// Checked only when the JSON has NetApp info. When the JSON drops it, the DB value
			// stays as it is and no entry is made.
			if (model.Data.NetAppInfo != null && dbModel.NetAppApi != model.Data.NetAppInfo.Api.ToString("G"))
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].net_app_api",
					DbValue = dbModel.NetAppApi, JsonValue = model.Data.NetAppInfo.Api.ToString("G"), UpdateCommand = async (updater) =>
					{
						await updater.UpdateModel(dbModel.Id, m => m.NetAppApi = model.Data.NetAppInfo.Api.ToString("G"));
					}
				});
			}

			// A null stored JSON and a null raw JSON both become an empty object, so two missing
			// documents compare equal. Comparing parsed tokens means indentation and whitespace
			// differences are not reported. JObject.Parse throws if either text is not a JSON
			// object.
			var dbModelJson = await _modelRepository.GetModelJson(model.ModelId!.Value);
			var dbModelParsedJson = JObject.Parse(dbModelJson ?? "{}");
			var modelRawParsedJson = JObject.Parse(model.JsonRaw ?? "{}");
			var jsonsEquals = JToken.DeepEquals(dbModelParsedJson, modelRawParsedJson);
			if (!jsonsEquals)
			{
				// The update writes JsonRaw as-is, so after it runs the stored text carries the
				// source formatting.
				res.DbProblems.Add(new DbProblemInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].model_json",
					Problem  = "Model Json differs, needs to be updated", UpdateCommand = async (updater) => { await updater.UpdateModelJson(model.ModelId.Value, model.JsonRaw); }
				});
			}

			// A DB null and a missing JSON "blocks" both count as an empty object. Example: JSON
			// with blocks against a DB null differs, and the command stores the indented text of
			// the JSON blocks.
			var dbModelBlocks                  = JObject.Parse(dbModel.Blocks ?? "{}");
			JToken modelBlocks = model.Json["blocks"] ?? new JObject();
			if (!JToken.DeepEquals(dbModelBlocks, modelBlocks))
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].blocks",
					DbValue = dbModelBlocks.ToString(Newtonsoft.Json.Formatting.Indented), JsonValue = modelBlocks.ToString(Newtonsoft.Json.Formatting.Indented), UpdateCommand =
					async (updater) =>
					{
						await updater.UpdateModel(dbModel.Id, m => m.Blocks = modelBlocks.ToString(Newtonsoft.Json.Formatting.Indented));
					}
				});
			}

			// Same rule as for blocks: missing on both sides is equal, and the update stores
			// indented text.
			var dbModelSlots = JObject.Parse(dbModel.Slots ?? "{}");
			JToken modelSlots = model.Json["slots"] ?? new JObject();
			if (!JToken.DeepEquals(dbModelSlots, modelSlots))
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].slots",
					DbValue = dbModelSlots.ToString(Newtonsoft.Json.Formatting.Indented), JsonValue = modelSlots.ToString(Newtonsoft.Json.Formatting.Indented), UpdateCommand =
						async (updater) =>
						{
							await updater.UpdateModel(dbModel.Id, m => m.Slots = modelSlots.ToString(Newtonsoft.Json.Formatting.Indented));
						}
				});
			}

			var hostTypes = await _hostRepository.AllHostTypes();
			// Single throws if model.HostType, lowercased, matches no host type or more than one.
			// The comparison is then by host type id, not by name.
			var modelHostTypeId = hostTypes.Single(ht => ht.Name.ToLower() == model.HostType.ToLower()).Id;
			if (modelHostTypeId != dbModel.HostType.Id)
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].hostType",
					DbValue = dbModel.HostType.Id.ToString(), JsonValue = modelHostTypeId.ToString(), UpdateCommand =
						async (updater) =>
						{
							await updater.UpdateModelHostType(dbModel.Id, modelHostTypeId);
						}
				});
			}

			// Compares the derived size columns through the compatibility helper. DbValue joins
			// SizeUnits, IsHalfUnit and IsBlade with commas so that all three show in one entry.
			if (!Vallalin31DbCompatibilityChecks.IsFormFactorEquals(dbModel, model.FormFactor))
			{
                res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].units,half_unit,is_blade",
					DbValue = $"{dbModel.SizeUnits},{dbModel.IsHalfUnit},{dbModel.IsBlade}", JsonValue = model.FormFactor, UpdateCommand =
						async (updater) =>
						{
							await updater.UpdateModel(dbModel.Id, m => Vallalin31DbCompatibilityChecks.UpdateFormFactor(m, model.FormFactor));
						}
				});
			}

            if (dbModel.RequireLicense != model.RequireLicense)
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].require_license",
					DbValue = dbModel.RequireLicense.ToString(), JsonValue = model.RequireLicense.ToString(), UpdateCommand = async (updater) =>
					{
						await updater.UpdateModel(dbModel.Id, entity => entity.RequireLicense = model.RequireLicense);
					}
				});
			}

			// Compared as nullable values through GetChassisType, so a null on both sides is
			// equal. The update writes the enum name, or null.
			if (model.ChassisType != dbModel.GetChassisType())
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject  = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].chassisType",
					DbValue   = dbModel.GetChassisType()?.ToString("G"),
					JsonValue = model.ChassisType?.ToString("G"),
					UpdateCommand = async (updater) =>
					{
						await updater.UpdateModel(dbModel.Id, m => m.ChassisType = model.ChassisType?.ToString("G"));
					}
				});
			}
			
			if (model.ShowMonitoringCard != dbModel.ShowMonitoringCard)
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].show_monitoring_card",
					DbValue = dbModel.ShowMonitoringCard.ToString(), JsonValue = model.ShowMonitoringCard.ToString(), UpdateCommand =
						async (updater) =>
						{
							await updater.UpdateModel(dbModel.Id, m => m.ShowMonitoringCard = model.ShowMonitoringCard);
						}
				});
			}

			// The form_factor text column is compared exactly, but Software host type models never
			// get this entry. This command writes only the text column, while the size columns
			// have their own entry above.
			if (model.FormFactor != dbModel.FormFactor && model.HostType != HostTypeNames.Software)
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].form_factor",
					DbValue = dbModel.FormFactor, JsonValue = model.FormFactor, UpdateCommand =
						async (updater) =>
						{
							await updater.UpdateModel(dbModel.Id, m => m.FormFactor = model.FormFactor);
						}
				});
			}

			// Reported only when a manifest is passed, and then on any difference, including a DB
			// null.
			if (manifest != null && dbModel.CommitId != manifest.CommitId)
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject  = $"device_model[{model.GetModelGlobalUniqueId()}/{model.ModelId}].commitId",
					DbValue   = dbModel.CommitId,
					JsonValue = manifest.CommitId,
					UpdateCommand = async (updater) =>
					{
						await updater.UpdateModel(dbModel.Id, m => m.CommitId = manifest.CommitId);
					}
				});
			}

			// Runs last and depends on model.ModelId, which is set above for existing models.
			await CheckDeviceModelAttributes(model, res);

			return res;
		}

		/// <summary>
		/// Sets profileInfo.Model.ModelId and profileInfo.ProfileId as side effects. New profiles,
		/// blocks and variables draw their ids from maxId. The profile's model must already have an
		/// id-map entry. An empty model name, an empty profile name or duplicated checkingRules
		/// stop the inspection with a critical entry.
		/// </summary>
		public async Task<ProfileDbInspectionResult> Inspect(ProfileInfo profileInfo, MaxId maxId, string profileJsonPath, Database.InventoryManifest? manifest = null) {
			var res = new ProfileDbInspectionResult { Source = profileInfo };
			// The model name is checked first, so a profile missing both names gets only the model
			// message.
			if (string.IsNullOrEmpty(profileInfo.Model.Name)) {
				res.DbProblemsCritical.Add(new DbProblemInspection {
				    DbObject = "--", Problem = "Model name is not specified for that profile: " + profileJsonPath
				});
				return res;
			}

			if (string.IsNullOrEmpty(profileInfo.Name)) {
				res.DbProblemsCritical.Add(new DbProblemInspection {
				    DbObject = "--", Problem = "Profile name is not specified here: " + profileJsonPath
				});
				return res;
			}

			// Both protocol lists are sorted before SequenceEqual, so order in JSON or DB does not
			// count. Example: JSON [b, a] and DB a,b both become [a, b]. The sorted list is also
			// what the commands store.
			var protocolsFromJson = profileInfo.GetProtocols().OrderBy(x => x).ToList();
			var modelIdMap = await _idMapRepository.GetAsync(profileInfo.Model.GetModelGlobalUniqueId()).ConfigureAwait(false);
			// The model's map entry is dereferenced with no check, so it must exist before any
			// profile of that model is inspected. Its id feeds the duplicate check and the JSON
			// lookups.
			profileInfo.Model.ModelId = (int)modelIdMap!.NumericId;
			var profileIdMap = await _idMapRepository.GetAsync(profileInfo.GetProfileGlobalUniqueId());
			if (profileIdMap == null) {
				// if we are in this situation, so is profile (possibly with new blocks) not exists in db
				// create
				if (await HasDuplicatedProfilesWithRespectToCheckingRules(profileInfo, res, true))
				{
					return res;
				}

				// Example: with maxId.ProfileId at 40 the profile gets 41, which the commands and
				// block DbObject labels below use.
				maxId.ProfileId++;
				profileInfo.ProfileId = (int)maxId.ProfileId;
				res.DbProblems.Add(new DbProblemInspection {
						DbObject = $"device_profile[{profileInfo.GetProfileGlobalUniqueId()}/{profileInfo.ProfileId}]",
						Problem = "Profile Record not exists in DB, needs to be created", Tier = DbOperationTier.PROFILE_CREATION, UpdateCommand = async (updater) => {
							var pp = new DeviceProfileEntity {
								Id        = profileInfo.ProfileId.Value,
								Name      = profileInfo.Name,
								ModelId   = profileInfo.Model.ModelId.Value,
								Protocols = string.Join(DeviceProfileEntity.ProtocolsSeparator, protocolsFromJson),
								PassiveChassis = profileInfo.IsPassiveChassis()
							};
							await updater.InsertProfile(pp);
							await updater.AddMapIdEntry(pp.Id, EntityTypeId.Profile, profileInfo.GetProfileGlobalUniqueId());
						}
				});
				res.DbProblems.Add(new DbProblemInspection {
						DbObject = $"device_profile[{profileInfo.GetProfileGlobalUniqueId()}/{profileInfo.ProfileId}].profile_json",
						Problem = "Profile Json needs to be updated",
						Tier = DbOperationTier.PROFILE_JSON_UPDATE,
						UpdateCommand = async (updater) => {
							// Writes the raw JSON keyed by model and profile id, then the derived
							// parts built from profileInfo.
							await updater.UpdateProfileJson(profileInfo.Model.ModelId.Value, profileInfo.ProfileId.Value, profileInfo.JsonRaw);
							await updater.UpdateProfileJsonParts(profileInfo);
						}
				});
				
				// Object blocks are added before list blocks, and each call also allocates ids for
				// its variables. Example: with maxId.BlockId at 10 and two object blocks and one
				// list block, the ids are 11, 12 and then 13.
				foreach (var block in profileInfo.ObjectBlocks) {
					AddApiBlock(profileInfo, block, res, maxId, profileJsonPath);
				}
				foreach (var block in profileInfo.ListBlocks) {
					AddApiBlock(profileInfo, block, res, maxId, profileJsonPath);
				}

				return res;
			}
			// An existing profile keeps its mapped id, and no profile id is allocated.
			profileInfo.ProfileId = (int)profileIdMap.NumericId;
			// check
			var dbProfile = await _deviceProfileRepository.FindOne(profileInfo.ProfileId.Value);
			
			// The row from FindOne is used without a null check, so the map entry must point at an
			// existing profile.
			var protocols = dbProfile.GetProtocols().OrderBy(x => x).ToList();

			var protocolsChanged = !protocols.SequenceEqual(protocolsFromJson);
			if (protocolsChanged)		
			{
				res.DbProblems.Add(new DbProblemInspection {
						DbObject = $"device_profile[{profileInfo.GetProfileGlobalUniqueId()}/{profileInfo.ProfileId}].protocols",
						Problem = "Protocols are changed.", Tier = DbOperationTier.PROFILE_UPDATE, UpdateCommand = async (updater) => {
							await updater.UpdateProfile(dbProfile.Id, entity => entity.Protocols = string.Join(DeviceProfileEntity.ProtocolsSeparator, protocolsFromJson));
						}
				});
			}
			
			// Compared as booleans. The command writes the value computed from the JSON,
			// recomputed when it runs.
			if (profileInfo.IsPassiveChassis() != dbProfile.PassiveChassis)
			{
				res.DbProblems.Add(new DbProblemInspection {
					DbObject = $"device_profile[{profileInfo.GetProfileGlobalUniqueId()}/{profileInfo.ProfileId}].passiveChassis",
					Problem  = "passiveChassis is changed.",
					Tier     = DbOperationTier.PROFILE_UPDATE,
					UpdateCommand = async (updater) => {
						await updater.UpdateProfile(dbProfile.Id, entity => entity.PassiveChassis = profileInfo.IsPassiveChassis());
					}
				});
			}

			var dbProfileJson = await _deviceProfileRepository.GetProfileJson(profileInfo.Model.ModelId.Value, profileInfo.ProfileId.Value);
			// A missing stored JSON counts as an empty object, so the rule and attribute lookups
			// below return null rather than throw.
			var dbProfileParsedJson = JObject.Parse(dbProfileJson ?? "{}");

			// The duplicate search runs only when checkingRules changed, and it skips this
			// profile's own id. An early return drops the host attribute, JSON, block and commit
			// checks, while the protocol and passiveChassis entries already added remain.
			if (!JToken.DeepEquals(dbProfileParsedJson["checkingRules"], profileInfo.Json["checkingRules"]))
			{
				// check for duplicates with respect of protocol
				if (await HasDuplicatedProfilesWithRespectToCheckingRules(profileInfo, res, false, new HashSet<int> { dbProfile.Id }))
				{
					return res;
				}
			}
			
			// The fallback is the string value "{}", not an empty object. So a missing key equals
			// only another missing key, while a missing key on one side and an empty object on the
			// other count as different.
			var dbHostAttributes = dbProfileParsedJson["hostAttributes"] ?? "{}";
			var jsonHostAttributes = profileInfo.Json["hostAttributes"] ?? "{}";
			var hostAttributesJsonEquals = JToken.DeepEquals(dbHostAttributes, jsonHostAttributes);

			if (!hostAttributesJsonEquals) {
				res.DbProblems.Add(new DbProblemInspection {
					DbObject = "host_attribute", Problem = "Host attributes Json differs, needs to be re-created", Tier = DbOperationTier.PROFILE_JSON_UPDATE, UpdateCommand = async (updater) =>
					{
						// Rebuilds the attributes on the hosts associated with this profile from
						// profileInfo.HostAttributes, rather than patching single attributes.
						await updater.ReCreateAllProfileAttributesFromAssociatedHosts(dbProfile.Id, profileInfo.HostAttributes);
					}
				});
			}

			// The parsed JSON is compared, but JsonRaw is written. The command deletes ranges from
			// associated hosts before writing the new JSON and its parts.
			var jsonsEquals = JToken.DeepEquals(dbProfileParsedJson, profileInfo.Json);
			if (!jsonsEquals) {	
				res.DbProblems.Add(new DbProblemInspection {
					DbObject = $"device_profile[{profileInfo.GetProfileGlobalUniqueId()}/{profileInfo.ProfileId}].profile_json",
					Problem = "Profile Json differs, needs to be updated", Tier = DbOperationTier.PROFILE_JSON_UPDATE, UpdateCommand = async (updater) => {
						await updater.DeleteAllRangesFromAssociatedHosts(dbProfile.Id);
						await updater.UpdateProfileJson(profileInfo.Model.ModelId.Value, profileInfo.ProfileId.Value, profileInfo.JsonRaw);
						await updater.UpdateProfileJsonParts(profileInfo);
					}
				});
			}

			// check blocks
			await CheckBlocks(res, profileInfo, maxId, profileJsonPath);

			// Reported only when a manifest is passed.
			if (manifest != null && dbProfile.CommitId != manifest.CommitId)
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject  = $"device_profile[{profileInfo.GetProfileGlobalUniqueId()}/{profileInfo.ProfileId}].commitId",
					DbValue   = dbProfile.CommitId,
					JsonValue = manifest.CommitId
				});
			}

			return res;
		}

		private async Task InspectModelImages(ModelInfo model, string modelPath, ModelDbInspectionResult res)
		{
			// Front then back, each checked on its own, so the two images can produce zero, one or
			// two entries.
			await InspectDeviceModelImage(model, modelPath, model.FrontImagePath, DeviceImageKind.Front, res);
			await InspectDeviceModelImage(model, modelPath, model.BackImagePath, DeviceImageKind.Back, res);
		}

		/// <summary>
		/// Software host type models are not checked at all. An empty path or an unreadable file
		/// produces no entry, so an existing DB image is never removed here.
		/// </summary>
		private async Task InspectDeviceModelImage(ModelInfo model, string modelPath, string? imagePath, DeviceImageKind imageKind, ModelDbInspectionResult res)
		{
			if (model.HostType != HostTypeNames.Software)
			{
				var imageEntity = await _deviceModelImageRepository.Get(model.ModelId!.Value, imageKind);
				// The image path is relative to the model file's folder. Example: modelPath
				// "m/x/model.json" and "front.png" give "m/x/front.png", name "front" and
				// extension ".png". An empty path stays empty.
				imagePath = !string.IsNullOrEmpty(imagePath) ? Path.Combine(Path.GetDirectoryName(modelPath)!, imagePath) : string.Empty;
				var imageName = Path.GetFileNameWithoutExtension(imagePath);
				var imageExt  = Path.GetExtension(imagePath);
				byte[]? imageData = null;
				if (!string.IsNullOrEmpty(imagePath))
				{
					// An IOException, which includes a missing file or folder, is only logged.
					// imageData then stays null, and no entry is made.
					try
					{
						var bts = await File.ReadAllBytesAsync(imagePath);
						imageData = bts;
					}
					catch (IOException e)
					{
						Console.WriteLine($"Error during reading image file: {imagePath} {Environment.NewLine} {e.Message}");
					}
				}

				// The image is reported when there is no row, or when the bytes, name or extension
				// differ from the file.
				if (imageData != null &&
				    (imageEntity == null || !imageEntity.Data.SequenceEqual(imageData) || imageEntity.Name != imageName ||
				     imageEntity.Ext != imageExt))
				{
					res.DbProblems.Add(new DbProblemInspection
					{
						DbObject = $"device_model_image[{model.GetModelGlobalUniqueId()}/{model.ModelId}].{imageKind:G}",
						Problem = "model image should be created or updated", Tier = DbOperationTier.MODEL_IMAGES_CREATION_OR_UPDATE, UpdateCommand = async (updater) =>
						{
							// The entity fetched during inspection is reused, so an existing row
							// is updated in place; a new entity is made only when none was found.
							imageEntity ??= new DeviceModelImageEntity();
							imageEntity.DeviceModelId = model.ModelId!.Value;
							imageEntity.Kind              = imageKind.ToString("G");
							imageEntity.Name              = imageName;
							imageEntity.Ext               = imageExt;
							imageEntity.Data              = imageData;
							await updater.CreateOrUpdateDeviceModelImage(imageEntity);
						}
					});
				}
			}
		}

		/// <summary>
		/// Allocates the next block id and writes it onto the JSON block, so the variables and
		/// parameters created afterwards refer to it. Example: BlockId 12 becomes 13.
		/// </summary>
		private ApiObjectBlockEntity MakeApiBlockEntry(VariableBlockBase block, MaxId maxId) {
			maxId.BlockId++;
			block.Id = (int)maxId.BlockId;
			var blk = new ApiObjectBlockEntity {Id = block.Id.Value, Name = block.Name, Description = block.Description};
			// For an incompatible block status MayBeProcessed is left at the entity default.
			if (Vallalin31DbCompatibilityChecks.IsBlockStatusCompatible(block.BlockStatus))
			{
				blk.MayBeProcessed = Vallalin31DbCompatibilityChecks.GetMayBeProcessedField(block.BlockStatus);
			}
			return blk;
		}

		/// <summary>
		/// A block with no name gets a critical entry and allocates no ids. Otherwise one block
		/// entry is queued, followed by one variable entry and one parameter entry per variable.
		/// </summary>
		private void AddApiBlock(ProfileInfo profile, ObjectBlockInfo block, ProfileDbInspectionResult res, MaxId maxId, string profileJsonPath) {
			if (string.IsNullOrEmpty(block.Name)) {
				res.DbProblemsCritical.Add(new DbProblemInspection {
				    DbObject = "--", Problem = "Block name missing here: " + profileJsonPath
				});
				return;
			}
			var blk = MakeApiBlockEntry(block, maxId);
			res.DbProblems.Add(new DbProblemInspection {
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(block)}/{block.Id}]",
					Problem = "object block missing in db, will be added", Tier = DbOperationTier.BLOCKS_CREATION, UpdateCommand = async (updater) => {
						// Object blocks are stored as non-array and without string index. The
						// profile id is read when the command runs.
						blk.IsArray   = false;
						blk.HasStringIndex = false;
						blk.ProfileId = profile.ProfileId!.Value;
						await updater.InsertBlock(blk);
						await updater.AddMapIdEntry(blk.Id, EntityTypeId.Block, profile.GetBlockGlobalUniqueId(block));
					}
			});
			foreach (var varr in block.Vars) {
				AddVariable(block, varr, res, profile, maxId);
			}
		}

		private void AddApiBlock(ProfileInfo profile, ListBlockInfo block, ProfileDbInspectionResult res, MaxId maxId, string profileJsonPath) {
			if (string.IsNullOrEmpty(block.Name)) {
				res.DbProblemsCritical.Add(new DbProblemInspection {
				    DbObject = "--", Problem = "List block name missing here: " + profileJsonPath
				});
				return;
			}
			var blk = MakeApiBlockEntry(block, maxId);
			res.DbProblems.Add(new DbProblemInspection {
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(block)}/{block.Id}]",
					Problem = "list block missing in db, will be added", Tier = DbOperationTier.BLOCKS_CREATION, UpdateCommand = async (updater) => {
						blk.IsArray     = true;
						blk.StartIndex  = block.StartIndex;
						blk.EndIndex    = block.EndIndex;
						blk.ProfileId   = profile.ProfileId!.Value;
						// A list block is string-indexed exactly when its JSON has an IndexSource.
						blk.HasStringIndex = block.IndexSource != null;
						
						await updater.InsertBlock(blk);
						await updater.AddMapIdEntry(blk.Id, EntityTypeId.Block, profile.GetBlockGlobalUniqueId(block));
					}
			});
			res.DbProblems.Add(new DbProblemInspection {
					DbObject  = $"api_variable[{profile.GetBlockGlobalUniqueId(block)}/{block.Id}/slot]",
					Problem = $"SLOT variable missing (object block {block.Name}) will be inserted", 
					Tier = DbOperationTier.VARIABLE_CREATION, 
					UpdateCommand = async (updater) => {
						// Unlike the other variables, the slot variable's id is taken from maxId
						// only when this command runs, so its number depends on when the commands
						// execute.
						var apiVar = MakeApiVariableSlotEntity(block, maxId);
						await updater.InsertVariable(apiVar, block.Id!.Value, profile.ProfileId!.Value);
						await updater.AddMapIdEntry(apiVar.Id, EntityTypeId.Variable, profile.GetVariableGlobalUniqueId(block, apiVar.Name));
					}
			});

			foreach (var varr in block.Vars) {
				AddVariable(block, varr, res, profile, maxId);
			}
		}

		private ApiVariableEntity MakeApiVariableSlotEntity(ListBlockInfo block, MaxId maxId) {
			maxId.VariableId++;
			return new ApiVariableEntity {
				Id = (int)maxId.VariableId,
				ApiObjectBlockId = block.Id!.Value,
				Name = "slot",
				UseDifferentMapping = false,
				Description = "Слот",
				IsAutogenerated = true,
				Type = "INTEGER",
				Nature = "SIMPLE"
			};
		}

		/// <summary>
		/// An empty variable name throws ApplicationException, which escapes the whole inspection.
		/// Otherwise the next variable id is written onto the JSON variable before the entity is
		/// built from it.
		/// </summary>
		private ApiVariableEntity MakeApiVariableEntity(VariableBlockBase block, VariableInfo var, MaxId maxId) {
			if (string.IsNullOrEmpty(var.Name)) throw new ApplicationException("FATAL! empty var name");
			maxId.VariableId++;
			var.Id = (int)maxId.VariableId;
			return new ApiVariableEntity
			{
				Id               = var.Id.Value,
				ApiObjectBlockId = block.Id!.Value,
				Name             = var.Name,
                UseDifferentMapping = Vallalin31DbCompatibilityChecks.GetUseDifferentMapping(var),
                Description      = var.Description,
				IsAutogenerated  = false,
				Type             = var.Type.ToUpper(),
				Nature           = Vallalin31DbCompatibilityChecks.GetVariableNature(var),
				ValueOk = Vallalin31DbCompatibilityChecks.IsValueOkCompatible(var) ? Vallalin31DbCompatibilityChecks.GetCompatibleValueOk(var) : null,
				Dimension       = var.Units
			};
		}

		/// <summary>
		/// A variable in an object block gets one API variable entry and one parameter entry. The
		/// parameter is generated without an index.
		/// </summary>
		private void AddVariable(ObjectBlockInfo block, VariableInfo var, ProfileDbInspectionResult res, ProfileInfo profile, MaxId maxId) {
			var apiVar = MakeApiVariableEntity(block, var, maxId);
			res.DbProblems.Add(new DbProblemInspection {
					DbObject = $"api_variable[{profile.GetVariableGlobalUniqueId(var)}/{var.Id}]",
					Problem = $"JSON var (object block {block.Name}) id {var.Id} not exists in db, will be inserted", Tier = DbOperationTier.VARIABLE_CREATION, UpdateCommand = async (updater) => {
						await updater.InsertVariable(apiVar, block.Id!.Value, profile.ProfileId!.Value);
						await updater.AddMapIdEntry(apiVar.Id, EntityTypeId.Variable, profile.GetVariableGlobalUniqueId(var));
					}
			});
			res.DbProblems.Add(new DbProblemInspection {
					DbObject = $"device_model_parameter[{profile.GetVariableGlobalUniqueId(var)}/{var.Id}]",
					Problem = $"DMP (object block {block.Name}) id {var.Id} not exists in db, will be inserted", Tier = DbOperationTier.VARIABLE_CREATION, UpdateCommand = async (updater) => {
                        // The parameter is generated when the command runs, from the block and
                        // variable ids set during inspection.
                        var dmp  = Vallalin31DbCompatibilityChecks.GenerateDMPForVariable(var);
                        var dbDmp = MakeDeviceModelParameterEntity(dmp);
						await updater.InsertDMP(dbDmp, block.Id!.Value, profile.ProfileId!.Value);
					}
			});
		}

		/// <summary>
		/// Takes dbBlock only when called for a block that already exists in the DB. The creation
		/// path passes none, so a new string-indexed block gets no parameter entries here.
		/// </summary>
		private void AddVariable(ListBlockInfo block, VariableInfo var, ProfileDbInspectionResult res, ProfileInfo profile, MaxId maxId, ApiObjectBlockEntity? dbBlock = null) {
			var apiVar = MakeApiVariableEntity(block, var, maxId);
			res.DbProblems.Add(new DbProblemInspection {
			    DbObject = $"api_variable[{profile.GetVariableGlobalUniqueId(var)}/{var.Id}]",
			    Problem  = $"JSON var (list block {block.Name}) id {var.Id} not exist in db, will be inserted", Tier = DbOperationTier.VARIABLE_CREATION, UpdateCommand = async (updater) => {
				    await updater.InsertVariable(apiVar, block.Id!.Value, profile.ProfileId!.Value);
				    await updater.AddMapIdEntry(apiVar.Id, EntityTypeId.Variable, profile.GetVariableGlobalUniqueId(var));
				}
			});
			
			// The variable entry is already added when this throws. The NotSupportedException then
			// escapes the whole inspection for any list-block variable without
			// use_different_mapping.
			if (!Vallalin31DbCompatibilityChecks.GetUseDifferentMapping(var)) throw new NotSupportedException("list block with no use_different_mapping cannot exists");
			
			// Numeric indexes get one parameter per index. Example: StartIndex 1 and Count 3 give
			// indexes 1, 2 and 3, three entries with the same DbObject label. The inventory item
			// for each index is looked up only when the command runs.
			if (block.IndexSource == null)
			{
				foreach (var index in Enumerable.Range(block.StartIndex, block.Count))
				{
                    res.DbProblems.Add(new DbProblemInspection {
                        DbObject = $"device_model_parameter[{profile.GetVariableGlobalUniqueId(var)}/{var.Id}]",
                        Problem = $"DMP (list block {block.Name}) id {var.Id} index {index} not exist in db, will be inserted", Tier = DbOperationTier.VARIABLE_CREATION, UpdateCommand = async (updater) => {
                            var src = block.InventoryItems[index][var.Name];
                            var dmp  = Vallalin31DbCompatibilityChecks.GenerateDMPForVariable(var, index, block.StartIndex, null, src?.Source);
                            var dbDmp = MakeDeviceModelParameterEntity(dmp);
                            await updater.InsertDMP(dbDmp, block.Id!.Value, profile.ProfileId!.Value);
                        }
                    });
                }
            }

			// Adding a variable to an existing string-indexed block queues removal of every host
			// parameter of that block.
			if (dbBlock != null && block.IndexSource != null)
			{
				res.DbProblems.Add(new DbProblemInspection
				{
					DbObject = $"device_model_parameter[block {dbBlock.Id}]", Problem = $"Parameters from list block with string index will be removed because new variable is added",
					UpdateCommand = async (updater) => { await updater.DeleteHostsDMPsByBlockId(dbBlock.Id); }
				});
			}
		}

		/// <summary>
		/// Builds the DB row from generated parameter info. HostId defaults to null and Missed is
		/// always false.
		/// </summary>
		public static DeviceModelParameterEntity MakeDeviceModelParameterEntity(DeviceModelParameterInfo dmp, int? hostId = null)
        {
            return new DeviceModelParameterEntity {
                BlockId     = dmp.BlockId, 
                VariableId  = dmp.VarId, 
                Index       = dmp.Index, 
                StringIndex = dmp.StringIndex, 
                HostId      = hostId, 
                Missed      = false
            };
        }

		/// <summary>
		/// The entry has no Tier and inserts one attribute row for the given model id, with values
		/// read when the command runs.
		/// </summary>
		private void AddDeviceModelAttribute(int modelId, ModelAttributeInfo attr, List<DbProblemInspection> inspectionList)
		{
            inspectionList.Add(new DbProblemInspection
            {
                DbObject = $"device_model_attributes[" + attr.Name + "]", Problem = "device model attribute '" + attr.Name + "' not exists in DB, will be inserted", UpdateCommand = async (updater) =>
                {
                    var ent = new DeviceModelAttributeEntity { DeviceModelId = modelId, Name = attr.Name, Type = attr.Type, Value = attr.Value };
                    await updater.InsertModelAttribute(ent);
                }
            });
        }

		/// <summary>
		/// Attributes are matched by name. ToDictionary throws if names repeat in the DB or in the
		/// JSON. Type and Value are compared exactly, each with its own update entry.
		/// </summary>
		private async Task CheckDeviceModelAttributes(ModelInfo modelInfo, ModelDbInspectionResult res)
		{
            var dbAttrs  = await _deviceModelAttributeRepository.GetAllByModel(modelInfo.ModelId!.Value);
            var dbNames = dbAttrs.Select(a => a.Name).ToList();
            var dbMap   = dbAttrs.ToDictionary(a => a.Name, a => a);
            var jsonNames = modelInfo.Attributes.Select(a => a.Name).ToList();
            var jsonMap   = modelInfo.Attributes.ToDictionary(a => a.Name, a => a);
            var attrDiff = DbInspectHelper.CompareIdList(dbNames, jsonNames);

            foreach (var name in attrDiff.JsonIdsNotExistsInDb) 
			{
                AddDeviceModelAttribute(modelInfo.ModelId.Value, jsonMap[name], res.DbProblems);
            }

            // Removal goes by the DB row id from dbMap, and the entry text shows the id, type and
            // value that will be lost.
            foreach (var name in attrDiff.DbIdsNotExistsInJson) 
			{
                res.DbProblems.Add(new DbProblemInspection
                {
                    DbObject = $"device_model_attributes[" + name + "]", Problem = $"device model attribute id {dbMap[name].Id}/{name} type {dbMap[name].Type} val {dbMap[name].Value} not exists in json, will be removed",
                    UpdateCommand = async (updater) => { await updater.DeleteModelAttribute(dbMap[name].Id); }
                });
            }

            foreach (var name in attrDiff.MatchedIds) 
			{
                var dbAttr   = dbMap[name];
                var jsonAttr = jsonMap[name];
                if (dbAttr.Type != jsonAttr.Type) {
                    res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
                        DbObject = $"device_model_attributes[" + name + "].type",
                        DbValue = dbAttr.Type, JsonValue = jsonAttr.Type, UpdateCommand = async (updater) => { 
                            await updater.UpdateModelAttribute(dbAttr.Id, a => a.Type = jsonAttr.Type); 
                        }
                    });
                }
                if (dbAttr.Value != jsonAttr.Value) {
                    res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
                        DbObject = $"device_model_attributes[" + name + "].value", 
                        DbValue = dbAttr.Value, JsonValue = jsonAttr.Value, UpdateCommand = async (updater) => { 
                            await updater.UpdateModelAttribute(dbAttr.Id, a => a.Value = jsonAttr.Value); 
                        }
                    });
                }
            }
        }

		/// <summary>
		/// Blocks are matched by name between the JSON and the DB rows of this profile. Duplicate
		/// DB block names make ToDictionary throw. JSON-only blocks are created, DB-only blocks
		/// deleted and matched blocks compared field by field.
		/// </summary>
		private async Task CheckBlocks(ProfileDbInspectionResult res, ProfileInfo profileInfo, MaxId maxId, string profileJsonPath) {
			var dbBlocks = await _deviceProfileRepository.GetBlocksByProfileId(profileInfo.ProfileId!.Value);
			var dbBlockMap = dbBlocks.ToDictionary(b => b.Name, b => b);

			var blocksNamesFromJson = profileInfo.AllBlocks.Select(x => x.Name).ToList();
			var blockNamesFromDb = dbBlocks.Select(x => x.Name).ToList();
			var blockNameRes = DbInspectHelper.CompareIdList(blockNamesFromDb, blocksNamesFromJson);

			foreach (var id in blockNameRes.JsonIdsNotExistsInDb) {
				// A JSON-only name is looked up among object blocks first, then list blocks. A
				// name in neither throws ApplicationException.
				var objBlock = profileInfo.ObjectBlocks.FirstOrDefault(b => b.Name == id);
				if (objBlock != null) {
					AddApiBlock(profileInfo, objBlock, res, maxId, profileJsonPath);
				}
				else {
					var lBlock = profileInfo.ListBlocks.FirstOrDefault(b => b.Name == id);
					if (lBlock == null) throw new ApplicationException("FATAL block " + id + " not found in profile info");
					AddApiBlock(profileInfo, lBlock, res, maxId, profileJsonPath);
				}
			}
			foreach (var id in blockNameRes.DbIdsNotExistsInJson) {
				// The DbObject label is built from the DB block's name, since no JSON block exists
				// for it.
				res.DbProblems.Add(new DbProblemInspection {
						DbObject = $"api_object_block[{profileInfo.GetBlockGlobalUniqueId(dbBlockMap[id].Name)}/{dbBlockMap[id].Id}]",
						Problem = $"DB block id {id} not exists in json, will be removed", Tier = DbOperationTier.BLOCKS_DELETION,
						UpdateCommand = async (updater) => {
							var dbBlock = dbBlockMap[id];
							// The variables are read before the block is deleted, so their id-map
							// entries can be removed after the block and its own map entry.
							var variablesToBeRemoved = await _deviceProfileRepository.GetApiVariablesFromBlock(dbBlock.Id);
							await updater.DeleteBlock(dbBlock.Id);
							await updater.DeleteMapIdEntry(dbBlock.Id, EntityTypeId.Block);
							foreach (var removedVariable in variablesToBeRemoved)
							{
								await updater.DeleteMapIdEntry(removedVariable.Id, EntityTypeId.Variable);
							}
						}
				});
			}
			var objectBlockMap = profileInfo.ObjectBlocks.ToDictionary(b => b.Name, b => b);
			var listBlockMap = profileInfo.ListBlocks.ToDictionary(b => b.Name, b => b);

			// A matched name found among object blocks goes to the object check, and any other
			// matched name to the list check.
			foreach (var bid in blockNameRes.MatchedIds) {
				if (objectBlockMap.ContainsKey(bid)) {
					await CheckObjectBlockAttr(res, objectBlockMap[bid], dbBlockMap[bid], dbBlockMap, profileInfo, maxId, profileJsonPath);
				}
				else {
					await CheckListBlockAttr(res, listBlockMap[bid], dbBlockMap[bid], dbBlockMap, profileInfo, maxId, profileJsonPath);
				}
			}
		}

		private async Task CheckListBlockAttr(ProfileDbInspectionResult res, ListBlockInfo jsonBlock, ApiObjectBlockEntity dbBlock, Dictionary<string, ApiObjectBlockEntity> dbBlockMap, ProfileInfo profile, MaxId maxId, string profileJsonPath) {
			// Copies the DB id onto the JSON block, so variables and parameters generated below
			// use the existing block id.
			jsonBlock.Id = dbBlock.Id;
			CheckBlockCommonAttrs(res, dbBlock, jsonBlock, profile);

			if (!dbBlock.IsArray) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
						DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].is_array", DbValue = "false", JsonValue = "true", UpdateCommand = async (updater) => {
						    await updater.UpdateBlock(dbBlock.Id, m => m.IsArray = true);
						}
				});
			}

			if (dbBlock.StartIndex != jsonBlock.StartIndex) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].start_index",
					DbValue  = dbBlock.StartIndex.ToString(), JsonValue = jsonBlock.StartIndex.ToString(), UpdateCommand = async (updater) => {
					    await updater.UpdateBlock(dbBlock.Id, m => m.StartIndex = jsonBlock.StartIndex);
					}
				});
			}

			if (dbBlock.EndIndex != jsonBlock.EndIndex) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].end_index",
					DbValue  = dbBlock.EndIndex.ToString(), JsonValue = jsonBlock.EndIndex.ToString(), UpdateCommand = async (updater) => {
					    await updater.UpdateBlock(dbBlock.Id, m => m.EndIndex = jsonBlock.EndIndex);
					}
				});
			}

			// Reported when exactly one side is string-indexed: the DB flag against whether the
			// JSON has an IndexSource.
			if (dbBlock.HasStringIndex && jsonBlock.IndexSource == null
			    || !dbBlock.HasStringIndex && jsonBlock.IndexSource != null)
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].has_string_index",
					DbValue  = dbBlock.HasStringIndex.ToString(), JsonValue = (jsonBlock.IndexSource != null).ToString(), UpdateCommand = async (updater) => {
						await updater.UpdateBlock(dbBlock.Id, m => m.HasStringIndex = jsonBlock.IndexSource != null);
					}
				});
			}

			// The same variable check serves both block kinds; it detects list blocks by the
			// runtime type of jsonBlock.
			await CheckVariableList(res, dbBlock, jsonBlock.Vars, jsonBlock, dbBlockMap, profile, maxId, profileJsonPath);
		}

		/// <summary>
		/// Compares the description and the may_be_processed flag, which every block kind has.
		/// </summary>
		private void CheckBlockCommonAttrs(ProfileDbInspectionResult res, ApiObjectBlockEntity dbBlock, VariableBlockBase jsonBlock, ProfileInfo profile)
		{
			if (jsonBlock.Description != dbBlock.Description) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].description",
					DbValue  = dbBlock.Description, JsonValue = jsonBlock.Description, UpdateCommand = async (updater) => {
					    await updater.UpdateBlock(dbBlock.Id, m => m.Description = jsonBlock.Description);
					}
				});
			}

			// An incompatible status gets an entry without a command, so the stored flag is left
			// unchanged.
			if (!Vallalin31DbCompatibilityChecks.IsBlockStatusCompatible(jsonBlock.BlockStatus)) {
				res.DbProblems.Add(new DbProblemInspection {
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].may_be_processed",
					Problem = "json block status '" + jsonBlock.BlockStatus + "' is non-compatible with version 3.1 db, will be skipped"
				});
			}
			else
			{
				var jsonMayBeProcessed = Vallalin31DbCompatibilityChecks.GetMayBeProcessedField(jsonBlock.BlockStatus);
				if (dbBlock.MayBeProcessed != jsonMayBeProcessed)
				{
					res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
					{
						DbObject  = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].may_be_processed",
						DbValue   = dbBlock.MayBeProcessed.ToString(),
						JsonValue = jsonMayBeProcessed.ToString(),
						UpdateCommand = async (updater) => {
							await updater.UpdateBlock(dbBlock.Id, m => m.MayBeProcessed = jsonMayBeProcessed);
						}
					});
				}
			}
		}

		private async Task CheckObjectBlockAttr(ProfileDbInspectionResult res, ObjectBlockInfo jsonBlock, ApiObjectBlockEntity dbBlock, Dictionary<string, ApiObjectBlockEntity> dbBlockMap, ProfileInfo profile, MaxId maxId, string profileJsonPath) {
			// Copies the DB id onto the JSON block before the checks, the same as for list blocks.
			jsonBlock.Id = dbBlock.Id;
			CheckBlockCommonAttrs(res, dbBlock, jsonBlock, profile);

			// An object block must have the list-only columns at their defaults: is_array and
			// has_string_index false, and the start and end index null. Each one that differs gets
			// its own entry.
			if (dbBlock.IsArray) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].is_array",
					DbValue  = "true", JsonValue = "false", UpdateCommand = async (updater) => {
						await updater.UpdateBlock(dbBlock.Id, m => m.IsArray = false);
					}
				});
			}

			if (dbBlock.HasStringIndex) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].has_string_index",
					DbValue  = "true", JsonValue = "false", UpdateCommand = async (updater) => {
						await updater.UpdateBlock(dbBlock.Id, m => m.HasStringIndex = false);
					}
				});
			}

			if (dbBlock.StartIndex != null) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].start_index",
					DbValue  = dbBlock.StartIndex.ToString(), JsonValue = "null", UpdateCommand = async (updater) =>
					{
						await updater.UpdateBlock(dbBlock.Id, m => m.StartIndex = null);
					}
				});
			}

			if (dbBlock.EndIndex != null)
			{
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"api_object_block[{profile.GetBlockGlobalUniqueId(jsonBlock)}/{dbBlock.Id}].end_index",
					DbValue  = dbBlock.EndIndex.ToString(), JsonValue = "null", UpdateCommand = async (updater) =>
					{
						await updater.UpdateBlock(dbBlock.Id, m => m.EndIndex = null);
					}
				});
			}

			await CheckVariableList(res, dbBlock, jsonBlock.Vars, jsonBlock, dbBlockMap, profile, maxId, profileJsonPath);
		}

		/// <summary>
		/// Compares a block's variables by name. A nameless variable stops the whole check with one
		/// critical entry. JSON-only variables are added, DB-only ones removed, and matched ones
		/// compared along with their parameters.
		/// </summary>
		private async Task CheckVariableList(ProfileDbInspectionResult res, ApiObjectBlockEntity dbBlock, List<VariableInfo> vars, VariableBlockBase blockBase, Dictionary<string, ApiObjectBlockEntity> dbBlockMap, ProfileInfo profile, MaxId maxId,
				string profileJsonPath) {
			// The runtime type decides the block kind. Exactly one of objectBlock and listBlock is
			// non-null after this.
			var isArray = blockBase is ListBlockInfo;
			var objectBlock = isArray ? null : (ObjectBlockInfo?)blockBase;
			var listBlock = isArray ? (ListBlockInfo?)blockBase : null;
			// A single nameless variable ends the check before the DB is read, so no other
			// variable of this block is compared.
			foreach (var v in vars) {
				if (string.IsNullOrEmpty(v.Name)) {
					res.DbProblemsCritical.Add(new DbProblemInspection {
					    DbObject = "--", Problem = "Variable have no name here: " + profileJsonPath
					});
					return;
				}
			}
			// Variable names must be unique in both the JSON and the DB block, or ToDictionary
			// throws.
			var varMap = vars.ToDictionary(v => v.Name, v => v);
			var dbVars = await _deviceProfileRepository.GetApiVariablesFromBlock(dbBlock.Id);
			var dbVarMap = dbVars.ToDictionary(v => v.Name, v => v);

			var varNamesFromJson = vars.Select(x => x.Name).ToList();
			var varNamesFromDb = dbVars.Select(x => x.Name).ToList();
			var varNameRes = DbInspectHelper.CompareIdList(varNamesFromDb, varNamesFromJson);

			foreach (var id in varNameRes.JsonIdsNotExistsInDb) {
				if (!isArray) {
					AddVariable(objectBlock!, varMap[id], res, profile, maxId);
				}
				else {
					// List blocks pass dbBlock, so a new variable in an existing string-indexed
					// block also queues removal of the block's host parameters.
					AddVariable(listBlock!, varMap[id], res, profile, maxId, dbBlock);
				}
			}

			foreach (var id in varNameRes.DbIdsNotExistsInJson) {
				if (isArray && id == "slot") continue; // skip control variable

				res.DbProblems.Add(new DbProblemInspection {
						DbObject = $"api_variable[{profile.GetVariableGlobalUniqueId(blockBase, dbVarMap[id].Name)}/{dbVarMap[id].Id}]",
						Problem = $"DB var {profile.GetVariableGlobalUniqueId(blockBase, dbVarMap[id].Name)}/{dbVarMap[id].Id} not exists in json, will be removed", Tier = DbOperationTier.VARIABLE_DELETE_BEFORE_POTENTIAL_CREATE,
						UpdateCommand = async (updater) => {
							var dbVar = dbVarMap[id];
							await updater.DeleteVariable(dbVar.Id);
							await updater.DeleteMapIdEntry(dbVar.Id, EntityTypeId.Variable);
						}
				});
			}

			foreach (var vid in varNameRes.MatchedIds) {
				// Gives the JSON variable its DB id before the comparison and parameter
				// generation, which read var.Id.
				varMap[vid].Id = dbVarMap[vid].Id;
				var v = dbVarMap[vid];
				CheckVariable(res, v, varMap[vid], dbBlockMap, profile);
				try {
					var varInfo = varMap[vid];
					List<DeviceModelParameterInfo> jsonDmps;
					if (isArray) {
						// A string-indexed list block gets no generated parameters, because
						// CheckVariableDMPs skips the comparison for it.
						var generateDMPs = ((ListBlockInfo)blockBase).IndexSource == null;
						jsonDmps = generateDMPs ? Vallalin31DbCompatibilityChecks.GenerateDMPListForVariable(varInfo) : new();
					}
					else 
					    jsonDmps = new List<DeviceModelParameterInfo> { Vallalin31DbCompatibilityChecks.GenerateDMPForVariable(varInfo) };
					
					var dbDmps = await _deviceModelParameterRepository.GetAllByVariable(v.Id);

					CheckVariableDMPs(res, varMap[v.Name], v, dbDmps, jsonDmps, isArray, dbBlock, listBlock!, profile);
				}
				catch (ParseException) {
					res.DbProblems.Add(new DbProblemInspection {
					    DbObject                     = $"device_model_parameter[{v.Id}]",
					    Problem                      = "nullable Id found for this variable, mapping will be skipped"
					});
				}
			}
		}

		/// <summary>
		/// Compares a variable's DB parameters with the generated ones, keyed by index. A mismatch
		/// between the DB and JSON index kinds deletes all DB parameters and stops. For
		/// string-indexed blocks nothing is compared.
		/// </summary>
		private void CheckVariableDMPs(ProfileDbInspectionResult res, VariableInfo var, ApiVariableEntity v, List<DeviceModelParameterEntity> dbDmps, List<DeviceModelParameterInfo> jsonDmps, bool isArray, ApiObjectBlockEntity dbBlock,
				ListBlockInfo? listBlock, ProfileInfo profile)
		{
			if (isArray)
			{
				// p is a switch from numeric to string index, and r is a switch from string to
				// numeric. Either one queues deletion of every DB parameter of the variable, one
				// entry per row.
				var p = !dbBlock.HasStringIndex && listBlock!.IndexSource != null;
                var r = dbBlock.HasStringIndex && listBlock!.IndexSource == null;
				if (p || r)
				{
					// if we go from numeric index to string we need to remove all dmps (and recreate)
					foreach (var dbDmp in dbDmps)
					{
						res.DbProblems.Add(new DbProblemInspection
						{
							DbObject = $"device_model_parameter[var {v.Id}/{v.Name} idx {dbDmp.Index}]",
                            Problem = p ? $"Parameter will be removed due to switch from numeric to string index" : $"Parameter will be removed due to switch from string to numeric index",
                            UpdateCommand = async (updater) => { await updater.DeleteDMP(dbDmp.Id); }
						});
					}
					return;
				}
				// With a string index the parameters depend on items, not on a numeric range, so
				// no index comparison is made.
				if (listBlock!.IndexSource != null) // other comparing is not reasonable in this case
				    return;
                
            }
            
            // index -1 for non arrays lookups
			foreach (var jdmp in jsonDmps)
				if (jdmp.Index == null) jdmp.Index = -1;
			// Dictionary keys cannot be null even for int?, so an unindexed object-block parameter
			// is keyed as -1 on both sides. The sentinel is written onto the parameter objects
			// themselves.
			foreach (var ddmp in dbDmps)
				if (ddmp.Index == null) ddmp.Index = -1;

            foreach (var ddmp in dbDmps)
            {
	            if (ddmp.Index == null)
	            {
		            res.DbProblemsCritical.Add(new DbProblemInspection { DbObject = $"device_model_parameter[{ddmp.Id}]", Problem = "array dmp has null index in DB" });
		            return;
	            }
            }
            

			// Two DB parameters with the same index for one variable add a critical entry and
			// stop, since they cannot be keyed by index.
			foreach (var g in dbDmps.GroupBy(d => d.Index)) {
				if (g.Count() > 1) {
					res.DbProblemsCritical.Add(new DbProblemInspection { DbObject = $"device_model_parameter[var {v.Id}/{v.Name}]", Problem = $"non unique dmp index {g.Key} in the db DB" });
					return;
				}
			}
			
			// The id lists and map keys keep -1 even after the objects are set back to null below,
			// because int? values are copied. Example: an object-block parameter matches as index
			// -1 on both sides.
			var dbDmpIdList   = dbDmps.Select(d => d.Index).ToList();
			var dbDmpMap      = dbDmps.ToDictionary(d => d.Index, d => d);
			var jsonDmpIdList = jsonDmps.Select(d => d.Index).ToList();
			var jsonDmpMap    = jsonDmps.ToDictionary(d => d.Index, d => d);

			// temporary set key to nullable for comparing
			foreach (var dmp in jsonDmps) if (dmp.Index == -1) dmp.Index = null;
			foreach (var dmp in dbDmps) if (dmp.Index == -1) dmp.Index = null;

			// Example for a list block: DB indexes 1, 2, 4 and JSON indexes 1, 2, 3 give an insert
			// for 3, a removal for 4, and field checks for 1 and 2.
			var dmpIndexRes = DbInspectHelper.CompareIdList(dbDmpIdList, jsonDmpIdList);

			foreach (var idx in dmpIndexRes.JsonIdsNotExistsInDb) {
				res.DbProblems.Add(new DbProblemInspection {
					DbObject = $"device_model_parameter[var {profile.GetVariableGlobalUniqueId(var)}/{var.Id} idx {idx}]",
					Problem = "device model parameter not exists in DB, will be inserted", UpdateCommand = async (updater) => {
						DeviceModelParameterInfo dmp;
						if (!isArray) dmp = Vallalin31DbCompatibilityChecks.GenerateDMPForVariable(var);
						else {
							// The inventory item is taken at index idx when the command runs.
							// TryGetValue leaves src null when the item lacks this variable, and a
							// null source is then passed on.
							listBlock!.InventoryItems[idx!.Value].TryGetValue(v.Name, out var src);
							dmp = Vallalin31DbCompatibilityChecks.GenerateDMPForVariable(var, idx.Value, listBlock.StartIndex, null, src?.Source);
						}
                        var dbDmp = MakeDeviceModelParameterEntity(dmp);
                        // The block id comes from var.Block, which carries the DB block id set
                        // earlier in the check.
                        await updater.InsertDMP(dbDmp, var.Block.Id!.Value, profile.ProfileId!.Value);
					}
				});
			}

			foreach (var idx in dmpIndexRes.DbIdsNotExistsInJson) {
				res.DbProblems.Add(new DbProblemInspection {
				    DbObject = $"device_model_parameter[var {v.Id}/{v.Name} idx {idx}]",
				    Problem  = $"device model parameter id {dbDmpMap[idx].Id} index {idx} not exists in json, will be removed",
				    UpdateCommand = async (updater) => { await updater.DeleteDMP(v.Id, idx == -1 ? null : idx); }
				});
			}

			foreach (var idx in dmpIndexRes.MatchedIds) {
				// check block id
                var dbDmp          = dbDmpMap[idx];
                var jsonDmp        = jsonDmpMap[idx];
				// The label shows "null" for the unindexed sentinel instead of -1.
				var idxString      = idx == -1 ? "null" : idx.ToString();
				if (dbDmp.BlockId != jsonDmp.BlockId) {
					res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
						DbObject = $"device_model_parameter[var {v.Id}/{v.Name} idx {idxString}].block_id",
						DbValue = dbDmp.BlockId.ToString(), JsonValue = jsonDmp.BlockId.ToString(), UpdateCommand = async (updater) => { await updater.UpdateDMP(dbDmp, dmp => dmp.BlockId = jsonDmp.BlockId); }
					});
				}

				// A variable id mismatch is critical and has no command; DbValue and JsonValue
				// show both ids.
				if (dbDmp.VariableId != jsonDmp.VarId) {
					res.DbFieldsDiffersCritical.Add(new DbFieldDiffersInspection {
						DbObject = $"device_model_parameter[var {v.Id}/{v.Name} idx {idxString}].variable_id",
						DbValue = dbDmp.VariableId.ToString(), JsonValue = jsonDmp.VarId.ToString(), Comment = "this cannot exists"
					});
				}
			}
		}

		/// <summary>
		/// Compares one matched variable's columns with the JSON, using helper-derived values for
		/// mapping, nature and value_ok so both sides are in the same form.
		/// </summary>
		private void CheckVariable(ProfileDbInspectionResult res, ApiVariableEntity dbVar, VariableInfo var, Dictionary<string, ApiObjectBlockEntity> dbBlockMap, ProfileInfo profileInfo) {

			if (dbVar.Description != var.Description) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
					DbObject = $"api_variable[{profileInfo.GetVariableGlobalUniqueId(var)}/{dbVar.Id}].description",
					DbValue  = dbVar.Description, JsonValue = var.Description, UpdateCommand = async (updater) => { await updater.UpdateVariable(dbVar.Id, v => v.Description = var.Description); }
				});
			}

			if (dbVar.Dimension != var.Units) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
					DbObject = $"api_variable[{profileInfo.GetVariableGlobalUniqueId(var)}/{dbVar.Id}].dimension",
					DbValue  = dbVar.Dimension, JsonValue = var.Units, UpdateCommand = async (updater) => { await updater.UpdateVariable(dbVar.Id, v => v.Dimension = var.Units); }
				});
			}

			if (dbVar.Type != var.Type.ToUpper()) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection {
					DbObject = $"api_variable[{profileInfo.GetVariableGlobalUniqueId(var)}/{dbVar.Id}].type",
					DbValue  = dbVar.Type, JsonValue = var.Type.ToUpper(), UpdateCommand = async (updater) => { await updater.UpdateVariable(dbVar.Id, v => v.Type = var.Type.ToUpper()); }
				});
			}
			
			// First throws if the variable's block id is not among this profile's DB blocks. A
			// different block name is critical and has no command.
			var dbObjectBlockName = dbBlockMap.First(x => x.Value.Id == dbVar.ApiObjectBlockId).Value.Name;
			if (dbObjectBlockName != var.Block.Name) {
				res.DbFieldsDiffersCritical.Add(new DbFieldDiffersInspection {
					DbObject = $"api_variable[{profileInfo.GetVariableGlobalUniqueId(var)}/{dbVar.Id}].api_block_id",
					DbValue  = $"{dbVar.ApiObjectBlockId}/{dbObjectBlockName}", 
					JsonValue = $"{var.Block.Id}/{var.Block.Name}"
				});
			}
			
			
			var varUDM = Vallalin31DbCompatibilityChecks.GetUseDifferentMapping(var);
			if (dbVar.UseDifferentMapping != varUDM) {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
					DbObject = $"api_variable[{profileInfo.GetVariableGlobalUniqueId(var)}/{dbVar.Id}].use_different_mapping",
					DbValue = dbVar.UseDifferentMapping.ToString(), JsonValue = varUDM.ToString(), UpdateCommand = async (updater) =>
						{ await updater.UpdateVariable(dbVar.Id, v => v.UseDifferentMapping = varUDM); }
				});
			}
            var varNature = Vallalin31DbCompatibilityChecks.GetVariableNature(var);
            if (dbVar.Nature != varNature)
            {
				res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
				{
						DbObject = $"api_variable[{profileInfo.GetVariableGlobalUniqueId(var)}/{dbVar.Id}].nature",
                        DbValue = dbVar.Nature, JsonValue = varNature, UpdateCommand = async (updater) => { await updater.UpdateVariable(dbVar.Id, v => v.Nature = varNature); }
                });
            }

            // This return comes after the other checks so they still run. Only the value_ok
            // comparison is skipped for incompatible variables.
            if (!Vallalin31DbCompatibilityChecks.IsValueOkCompatible(var)) return; // complex var cannot be compared due to api incompat
            var jsonValueOk = Vallalin31DbCompatibilityChecks.GetCompatibleValueOk(var);
            if (dbVar.ValueOk != jsonValueOk)
            {
                res.DbFieldsDiffers.Add(new DbFieldDiffersInspection
                {
						DbObject = $"api_variable[{profileInfo.GetVariableGlobalUniqueId(var)}/{dbVar.Id}].value_ok",
                        DbValue = dbVar.ValueOk, JsonValue = jsonValueOk, UpdateCommand = async (updater) => { await updater.UpdateVariable(dbVar.Id, v => v.ValueOk = jsonValueOk); }
                });
            }
        }

		/// <summary>
		/// Returns true and adds one critical entry for the first other profile of the same model
		/// whose checkingRules deep-equal these. A profile without checkingRules never counts as a
		/// duplicate.
		/// </summary>
		private async Task<bool> HasDuplicatedProfilesWithRespectToCheckingRules(ProfileInfo profileInfo, ProfileDbInspectionResult res, bool isNew, HashSet<int>? profileIdsToBeSkipped = null)
		{
			profileIdsToBeSkipped ??= new HashSet<int>();
			var profileEntities = await _deviceProfileRepository.GetProfilesByModelId(profileInfo.Model.ModelId!.Value).ConfigureAwait(false);
			var checkingRules = profileInfo.Json["checkingRules"];
			// profileIdsToBeSkipped lets an existing profile exclude its own row from the search.
			var check = profileEntities.Where(x => !profileIdsToBeSkipped.Contains(x.Id));
			if (checkingRules != null) {
				foreach (var profileEntity in check)
				{
					// Each candidate's stored JSON is loaded one by one. A missing JSON counts as
					// an empty object, whose null rules never match non-null rules.
					var profileJsonStr = await _deviceProfileRepository.GetProfileJson(profileInfo.Model.ModelId.Value, profileEntity.Id);
					var profileJson = JObject.Parse(profileJsonStr ?? "{}");
					if (JToken.DeepEquals(checkingRules, profileJson["checkingRules"]))
					{
						res.DbProblemsCritical.Add(new DbProblemInspection
						{
							DbObject = "--", 
							Problem = $"Not possible to {(isNew ? "add new" : "update")} profile. Checking rules are duplicated from profile '{profileEntity.Name}'"
						});
						return true;
					}
				}
			}

			return false;
		}
	}
}
