/*
 * Handles a new-data event by passing its host id and state data to
 * DataHistoryService.UpdateHistory and returning that task unawaited, so the caller's await sees
 * completion and any failure.
 */
using System.Threading.Tasks;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.Events
{
    public class NewDataReadyEventConsumer 
    {
        private readonly DataHistoryService _dataHistoryService;

        public NewDataReadyEventConsumer(DataHistoryService dataHistoryService)
        {
            _dataHistoryService = dataHistoryService;
        }

        public Task Accept(NewDataReadyEvent newDataReadyEvent)
        {
            return _dataHistoryService.UpdateHistory(newDataReadyEvent.HostId, newDataReadyEvent.Data);
        }
    }
}
