using System;
using System.Collections.Generic;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.HostValidation.Steps;

namespace Vallalin.SharedLogic.HostValidation;

/// <summary>
/// State of one validation run: the host being checked, the profile under test, the steps still to
/// run and, for profile auto-detection, the candidate profiles still to try.
/// </summary>
internal class HostValidationScope : IHostValidationScope
{
    public HostCreateOrUpdate CreateOrOrUpdate { get; set; }
    public HostValidationResult Result { get; } = new() { Id = Guid.NewGuid(), Status = HostValidationStatus.InProgress };
    public AddHostModel? HostModel { get; set; }
    public int? HostId { get; set; }
    public List<AddHostModel> ModuleModels { get; set; }
    public List<Tuple<HostAttributeInfo, dynamic>> AttributesWithCollectedValues { get; set; }
    public List<IHostValidationScope> ModuleScopes { get; } = new();
    public bool IsAnyTransientErrorOrWarning { get; set; }

    public HostEntity HostEntity { get; set; }
    public HostInfo HostInfo { get; set; }
    public ProfileInfo ProfileInfo { get; set; }
    public bool AutoDetectProfile => HostModel?.ProfileAutoDetection == true;

    internal Queue<IValidationStep> PendingSteps { get; set; } = new();
    internal Queue<int> CandidateProfileIds { get; set; } = new();
    internal bool Cancelled { get; set; }

    public void Dispose()
    {
        PendingSteps.Clear();
        foreach (var moduleScope in ModuleScopes)
        {
            moduleScope.Dispose();
        }
    }
}
