/*
 * Turns stored device model records into API models, adding each model's attributes and profiles
 * plus details read through the profile JSON service. GetAllDeviceModels and Get both ask once
 * whether any software model exists and pass that flag to the shared converter. The converter
 * drops profiles whose JSON lookup returns null and returns null for a model left with no
 * profiles. GetImage builds a file whose content type comes from the stored extension, and
 * HasWellKnownVariable throws when the profile cannot be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.DeviceModelAttribute;
using Vallalin.Dal.Repositories.DeviceModelImage;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Inventory.Extensions;
using static Vallalin.SharedLogic.Telemetry.Tracing;
using Newtonsoft.Json.Linq;
using Telemetry.Api;

namespace Vallalin.SharedLogic.Services
{
    public class DeviceModelService
    {
        private readonly IDeviceModelRepository _deviceModelRepository;
        private readonly IDeviceModelAttributeRepository _attributeRepository;
        private readonly IDeviceProfileRepository _deviceProfileRepository;
        private readonly IDeviceModelImageRepository _deviceModelImageRepository;
        private readonly ProfileJsonDatabaseService _profileJsonDatabaseService;

        public DeviceModelService(
            IDeviceModelRepository deviceModelRepository,
            IDeviceModelAttributeRepository attributeRepository,
            IDeviceProfileRepository deviceProfileRepository,
            IDeviceModelImageRepository deviceModelImageRepository,
            ProfileJsonDatabaseService profileJsonDatabaseService)
        {
            _deviceModelRepository = deviceModelRepository;
            _attributeRepository = attributeRepository;
            _deviceProfileRepository = deviceProfileRepository;
            _deviceModelImageRepository = deviceModelImageRepository;
            _profileJsonDatabaseService = profileJsonDatabaseService;
        }

        public async Task<IList<DeviceModelModel>> GetAllDeviceModels()
        {
            // The using declaration disposes the activity when the method returns, so it spans the
            // whole listing.
            using var activity = Activity.Source.StartActivity(this, nameof(GetAllDeviceModels), System.Diagnostics.ActivityKind.Internal);

            var allModels = await _deviceModelRepository.GetAllAsync();
            allModels = allModels.OrderBy(m => m.Name);

            // Queried once and reused for every model rather than once per model.
            var hasSoftwareModel = await _deviceModelRepository.HasSoftware();

            // Each model is awaited in turn, so the models are converted one after another
            // in name order; models without a usable profile come back null and are removed.
            var result = new List<DeviceModelModel>();
            foreach (var m in allModels)
            {
                // Passes false for initVarIds, whereas Get keeps the default true; the flag is
                // forwarded to each TryFindProfile call.
                var model = await DeviceModelEntityToModel(m, hasSoftwareModel, false);
                if (model != null)
                {
                    result.Add(model);
                }
            }

            return result;
        }

        public async Task<VallalinFile> GetImage(int deviceModelId, DeviceImageKind imageKind)
        {
            // Stays null when no image of this kind is stored for the model.
            VallalinFile result = null;

            DeviceModelImageEntity imageEntity = await _deviceModelImageRepository.Get(deviceModelId, imageKind);

            if (imageEntity != null)
            {
                // Every dot is stripped from the extension, so ".png" becomes "image/png".
                string contentType = $"image/{imageEntity.Ext.Replace(".", string.Empty)}";

                result = new VallalinFile(imageEntity.Name, imageEntity.Data, contentType);
            }

            return result;
        }

        public Task<DeviceModelEntity> FindOne(long modelId)
        {
            return _deviceModelRepository.FindOne(modelId);
        }

        public async Task<DeviceModelModel> Get(long modelId)
        {
            DeviceModelEntity entity = await _deviceModelRepository.FindOne(modelId);
            // Asked on every single lookup as well, so Get and GetAllDeviceModels compute
            // HasSoftware from the same rule.
            var hasSoftwareModel = await _deviceModelRepository.HasSoftware();

            // Can return null when none of the model's profiles resolve.
            return await DeviceModelEntityToModel(entity, hasSoftwareModel);
        }

        public async Task<bool> HasWellKnownVariable(int modelId, int profileId, string varName)
        {
            // A null profile here is reported as not found instead of returning false.
            var profile = await _profileJsonDatabaseService.TryFindProfile(modelId, profileId, true);

            if (profile == null)
            {
                throw new VallalinNotFoundException("Profile not found");
            }

            return profile.WellKnownVariables.ContainsKey(varName);
        }

        private async Task<DeviceModelModel> DeviceModelEntityToModel(DeviceModelEntity entity, bool hasSoftwareModel, bool initVarIds = true)
        {
            var model = new DeviceModelModel
            {
                Id = entity.Id,
                Name = entity.Name,
                HostType = entity.HostType.Name,
                Description = entity.Description,
                Units = entity.SizeUnits,
                Blade = entity.IsBlade,
                HalfUnit = entity.IsHalfUnit,
                Data = new DeviceModelDataModel
                {
                    DataSource = entity.GetDataSource(),
                    NetAppApi = entity.GetNetAppApi(),
                },
                HasJbods = entity.HasJbods,
                Blocks = entity.Blocks != null ? JObject.Parse(entity.Blocks) : null,
                Slots = entity.Slots != null ? JObject.Parse(entity.Slots) : null,
                FormFactor = entity.FormFactor,
                ChassisType = entity.GetChassisType(),
                ShowMonitoringCard = entity.ShowMonitoringCard,
                HasSoftware = hasSoftwareModel && entity.GetDataSource() != DataSource.Api && entity.GetChassisType() != ChassisType.Gateway,
            };

            var attributes = await _attributeRepository.GetAllByModel(entity.Id).ConfigureAwait(false);

            model.Attributes = attributes.Select(at => new DeviceModelAttributeModel
            {
                Id = at.Id,
                Name = at.Name,
                Type = at.Type,
                Value = at.Value
            }).ToList();

            var profiles = await _deviceProfileRepository.FindByModelId(entity.Id).ConfigureAwait(false);

            // Profile ids are later read with Id.Value, so every profile taken from the repository
            // is expected to carry an id.
            model.Profiles = profiles.Select(p =>
                new ProfileModel
                {
                    Id = p.Id,
                    Name = p.Name,
                    Protocols = p.GetProtocols(),
                    PassiveChassis = p.PassiveChassis,
                }).ToList();

            // Unresolved profiles are collected and removed after the loop, because removing from
            // model.Profiles while enumerating it would make the foreach throw.
            var profilesToBeExcluded = new List<ProfileModel>();

            foreach (var profileModel in model.Profiles)
            {
                // A null result means the profile definition could not be found, and that profile
                // is excluded from the model.
                var profile = await _profileJsonDatabaseService.TryFindProfile(entity.Id, profileModel.Id.Value, initVarIds).ConfigureAwait(false);

                if (profile != null)
                {
                    profileModel.Commands = profile.Actions.Select(x => x.Type).ToList();
                    profileModel.WellKnowns = profile.WellKnownVariables.Select(x => x.Key).ToList();
                    // An attribute with a SourceVar is converted with null, so only attributes
                    // without a source variable carry their DefaultValue.
                    profileModel.HostAttributes = profile.HostAttributes.Select(x => x.ToModel(x.SourceVar == null ? x.DefaultValue : null)).ToList();
                    // True when the profile's checking rules contain at least one rule.
                    profileModel.HasCheckingRules = profile.CheckingRules.Rules.Any();
                    profileModel.BmcAccountProtocol = profile.BmcAccountProtocol;
                }
                else
                {
                    profilesToBeExcluded.Add(profileModel);
                }
            }

            foreach (var profileModel in profilesToBeExcluded)
            {
                model.Profiles.Remove(profileModel);
            }

            // Model without profiles.
            if (model.Profiles.Count == 0)
            {
                // GetAllDeviceModels drops this null from its list, while Get passes it on to its
                // caller.
                return null;
            }

            return model;
        }
    }
}
