/*
 * Prunes stored data history in two sequential awaited steps: first the repository's parameterless
 * Cleanup, then a Cleanup given a cutoff 365 days before the current UTC time.
 */
using Vallalin.Dal.Repositories.DataHistory;
using System;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Services
{
    public class DataHistoryCleanupService
    {
        private readonly DataHistoryRepository _dataHistoryRepository;
        
        public DataHistoryCleanupService(DataHistoryRepository dataHistoryRepository)
        {
            _dataHistoryRepository = dataHistoryRepository;
        }
        
        public async Task Run()
        {
            await _dataHistoryRepository.Cleanup().ConfigureAwait(false);    
            // Example: a run at noon UTC passes noon UTC 365 days earlier, which is one day short
            // of a calendar year when a leap day falls in between.
            await _dataHistoryRepository.Cleanup(DateTime.UtcNow.Subtract(TimeSpan.FromDays(365)));
        }
    }
}
