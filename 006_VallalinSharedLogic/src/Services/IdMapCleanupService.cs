/*
 * Thin wrapper whose Run hands the whole cleanup to IdMapRepository.Cleanup and returns that task
 * without awaiting it, so any exception reaches the caller.
 */
using Vallalin.Dal.Repositories.IdMap;

namespace Vallalin.SharedLogic.Services;

public class IdMapCleanupService
{
    #region Fields

    private readonly IdMapRepository _idMapRepository;

    #endregion

    #region Constructor

    public IdMapCleanupService(IdMapRepository idMapRepository)
    {
        _idMapRepository = idMapRepository;
    }

    #endregion

    public Task Run()
    {
        return _idMapRepository.Cleanup();
    }
}
