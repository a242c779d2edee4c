using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Types;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.IntegrationAccount;
using Vallalin.Inventory.DeviceModels;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.HostValidation.Exceptions;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.HostValidation;

/// <summary>
/// Runs the validation steps for a host (then for each of its modules) and keeps the run by id. A
/// step that ends with a warning pauses the run until ContinueValidation; an error ends it. With
/// profile auto-detection, a profile that does not match the device is replaced by the next profile
/// of the model and the steps start again; when no profile matches the run ends with an error.
/// </summary>
internal class HostValidationService : IHostValidationService
{
    private const string ProfileAutoDetectionError = "Не удалось определить профиль опроса устройства";

    private readonly ConcurrentDictionary<Guid, HostValidationScope> _scopes = new();
    private readonly HostService _hostService;
    private readonly IDeviceModelRepository _deviceModelRepository;
    private readonly IntegrationAccountRepository _integrationAccountRepository;
    private readonly IEncryptor _encryptor;
    private readonly HostInfoFactory _hostInfoFactory;
    private readonly ConfigService _configService;
    private readonly ProfileJsonDatabaseService _profileService;
    private readonly ValidationStepsFactory _validationStepsFactory;

    public HostValidationService(HostService hostService, IDeviceModelRepository deviceModelRepository,
        IntegrationAccountRepository integrationAccountRepository, IEncryptor encryptor, HostInfoFactory hostInfoFactory,
        ConfigService configService, ProfileJsonDatabaseService profileService, ValidationStepsFactory validationStepsFactory)
    {
        _hostService = hostService;
        _deviceModelRepository = deviceModelRepository;
        _integrationAccountRepository = integrationAccountRepository;
        _encryptor = encryptor;
        _hostInfoFactory = hostInfoFactory;
        _configService = configService;
        _profileService = profileService;
        _validationStepsFactory = validationStepsFactory;
    }

    public bool TryGetValidationScope(Guid id, out IHostValidationScope validationScope)
    {
        var found = _scopes.TryGetValue(id, out var scope);
        validationScope = scope;
        return found;
    }

    public async Task<IHostValidationScope> Validate(AddHostModel model, List<AddHostModel> modules, HostCreateOrUpdate createOrUpdate, int? hostId)
    {
        var scope = await CreateScope(model, createOrUpdate, hostId);
        // A null module list is treated as empty.
        scope.ModuleModels = modules ?? new List<AddHostModel>();
        foreach (var module in scope.ModuleModels)
        {
            // Modules are always validated as new hosts with no host id.
            var moduleScope = await CreateScope(module, HostCreateOrUpdate.Create, null);
            moduleScope.Result.Slot = module.Slot;
            scope.ModuleScopes.Add(moduleScope);
        }

        // Stored before running, so a run paused by a warning can be found by ContinueValidation.
        _scopes[scope.Result.Id] = scope;
        await Run(scope);
        return scope;
    }

    public async Task<IHostValidationScope> ContinueValidation(Guid id)
    {
        if (!_scopes.TryGetValue(id, out var scope))
        {
            throw new VallalinNotFoundException($"Validation with id={id} not found");
        }

        await Run(scope);
        return scope;
    }

    public void CancelValidation(Guid id)
    {
        if (_scopes.TryGetValue(id, out var scope))
        {
            scope.Cancelled = true;
            scope.Result.Status = HostValidationStatus.Cancelled;
        }
    }

    public void CleanupValidation(Guid id)
    {
        if (_scopes.TryRemove(id, out var scope))
        {
            scope.Dispose();
        }
    }

    private async Task<HostValidationScope> CreateScope(AddHostModel model, HostCreateOrUpdate createOrUpdate, int? hostId)
    {
        var scope = new HostValidationScope
        {
            HostModel = model,
            CreateOrOrUpdate = createOrUpdate,
            HostId = hostId,
            HostEntity = await model.ToEntity(_hostService, createOrUpdate, _deviceModelRepository, _integrationAccountRepository, _encryptor, hostId),
        };
        scope.HostInfo = _hostInfoFactory.Create(scope.HostEntity, _configService.IpmiToolPath,
            model.Attributes?.Select(x => new AttributeInfo(x.Name, x.Value)));

        if (scope.AutoDetectProfile)
        {
            // The cast assumes the model id fits in an int.
            var profiles = await _profileService.GetProfileIdsByModelId((int)model.ModelId);
            // The chosen profile is tried first, then the rest by id: profiles 3, 5, 7 with
            // ProfileId 5 give 5, 3, 7.
            scope.CandidateProfileIds = new Queue<int>(profiles.Select(x => x.Id).OrderBy(x => x != model.ProfileId).ThenBy(x => x));
            if (!await TryNextProfile(scope))
            {
                // The run is created already done with an error, so Run does nothing for it.
                AddProfileAutoDetectionError(scope);
            }
        }
        else
        {
            // Without auto-detection a missing profile fails Validate before the scope is stored.
            scope.ProfileInfo = await _profileService.TryFindProfile(model.ModelId, model.ProfileId)
                                ?? throw new VallalinNotFoundException($"Profile with id={model.ProfileId} not found");
            scope.PendingSteps = _validationStepsFactory.Create();
        }

        return scope;
    }

    /// <summary>
    /// Takes the next candidate profile that can be loaded and queues all steps again for it.
    /// </summary>
    private async Task<bool> TryNextProfile(HostValidationScope scope)
    {
        // Profile ids that cannot be loaded are skipped; an empty queue ends the search.
        while (scope.CandidateProfileIds.TryDequeue(out var profileId))
        {
            var profile = await _profileService.TryFindProfile(scope.HostModel.ModelId, profileId);
            if (profile == null)
            {
                continue;
            }

            scope.ProfileInfo = profile;
            // Written to both the model and the entity so the host is saved with the detected
            // profile.
            scope.HostModel.ProfileId = profileId;
            scope.HostEntity.ProfileId = profileId;
            // A fresh queue restarts validation from the first step under the new profile.
            scope.PendingSteps = _validationStepsFactory.Create();
            return true;
        }

        return false;
    }

    private static void AddProfileAutoDetectionError(HostValidationScope scope)
    {
        scope.PendingSteps.Clear();
        scope.Result.Errors.Add(ProfileAutoDetectionError);
        // Done with an error, so Run neither runs steps nor goes on to the modules.
        scope.Result.Status = HostValidationStatus.Done;
    }

    private async Task Run(HostValidationScope scope)
    {
        // A done or cancelled run skips its own steps and goes straight to its modules.
        if (scope.Result.Status == HostValidationStatus.InProgress)
        {
            // The step is only peeked; it stays queued until it succeeds, so an unexpected
            // exception leaves it to run again.
            while (scope.PendingSteps.TryPeek(out var step))
            {
                if (scope.Cancelled)
                {
                    return;
                }

                try
                {
                    await step.Validate(scope).ConfigureAwait(false);
                    scope.PendingSteps.Dequeue();
                }
                catch (HostValidationWarningException)
                {
                    // The warned step counts as passed; the status stays InProgress and
                    // ContinueValidation resumes at the next step.
                    scope.PendingSteps.Dequeue();
                    return;
                }
                catch (HostValidationProfileCheckErrorException)
                {
                    // TryNextProfile replaced the queue, so the loop continues with the first step
                    // under the next profile.
                    if (!await TryNextProfile(scope))
                    {
                        AddProfileAutoDetectionError(scope);
                        return;
                    }
                }
                catch (HostValidationException)
                {
                    // Any other validation error ends the run and drops the remaining steps.
                    scope.PendingSteps.Clear();
                    scope.Result.Status = HostValidationStatus.Done;
                    return;
                }
            }

            scope.Result.Status = HostValidationStatus.Done;
        }

        // Modules are validated only when the host itself ended without errors.
        if (scope.Result.Errors.Any())
        {
            return;
        }

        foreach (var moduleScope in scope.ModuleScopes.Cast<HostValidationScope>().Where(x => !x.IsDone()))
        {
            // Modules run one at a time; the first one still not done stops here, and
            // ContinueValidation resumes it.
            await Run(moduleScope);
            if (!moduleScope.IsDone())
            {
                return;
            }
        }
    }
}
