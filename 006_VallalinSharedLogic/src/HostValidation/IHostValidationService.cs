/*
 * Host validation is exposed as a session keyed by a Guid, so a run can be started, looked up,
 * continued, cancelled and cleaned up through separate calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;

namespace Vallalin.SharedLogic.HostValidation;

public interface IHostValidationService
{
    /// <summary>
    /// Follows the Try pattern: it returns whether a scope exists for the id and passes that scope
    /// out.
    /// </summary>
    bool TryGetValidationScope(Guid id, out IHostValidationScope validationScope);
    Task<IHostValidationScope> Validate(AddHostModel model, List<AddHostModel> modules, HostCreateOrUpdate createOrUpdate, int? hostId);
    Task<IHostValidationScope> ContinueValidation(Guid id);
    void CancelValidation(Guid id);
    void CleanupValidation(Guid id);
}
