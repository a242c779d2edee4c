/*
 * Holds the mutable state of one host validation run: the input models, the host id, collected
 * attribute values, nested per-module scopes and the accumulated result, and it must be disposed.
 */
using System;
using System.Collections.Generic;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;

namespace Vallalin.SharedLogic.HostValidation;

public interface IHostValidationScope : IDisposable
{
    HostCreateOrUpdate CreateOrOrUpdate { get; set; }
    HostValidationResult Result { get; }
    AddHostModel? HostModel { get; set; }
    int? HostId { get; set; }
    List<AddHostModel> ModuleModels { get; set; }
    /// <summary>
    /// Each attribute description is paired with a dynamically typed value, so type mismatches
    /// surface only at runtime.
    /// </summary>
    List<Tuple<HostAttributeInfo, dynamic>> AttributesWithCollectedValues { get; set; }
    /// <summary>
    /// The property has no setter, but the list it returns can still be modified.
    /// </summary>
    List<IHostValidationScope> ModuleScopes { get; }
    public bool IsAnyTransientErrorOrWarning { get; set; }
}
