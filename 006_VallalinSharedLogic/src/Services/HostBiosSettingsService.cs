/*
 * Reads and changes a host's BIOS settings through the agent service after finding the host by id,
 * and records a successful change as a host event. Both public methods wrap their whole body in a
 * catch-all that replaces any exception with one bad-request exception carrying a fixed message,
 * so callers never see the original error type. Update writes its event only after the agent
 * reports success, and a failed event write is logged rather than passed on.
 */
using Vallalin.Common.ApiModels.Host.BiosSettings;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Extensions;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.SharedLogic.Extensions;
using log4net;

namespace Vallalin.SharedLogic.Services;

public class HostBiosSettingsService
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(HostBiosSettingsService));

    private readonly AgentService _agentService;
    private readonly HostEventMessageBuilder _hostEventMessageBuilder;
    private readonly HostEventWriteRepository _hostEventWriteRepository;
    private readonly HostService _hostService;

    public HostBiosSettingsService(AgentService agentService, HostService hostService, HostEventMessageBuilder hostEventMessageBuilder, HostEventWriteRepository hostEventWriteRepository)
    {
        _agentService = agentService;
        _hostService = hostService;
        _hostEventMessageBuilder = hostEventMessageBuilder;
        _hostEventWriteRepository = hostEventWriteRepository;
    }

    /// <summary>
    /// Throws VallalinBadRequestException for an unknown host id or any agent failure, always with
    /// the same fixed message.
    /// </summary>
    public async Task<HostBiosSettingsModel[]> Get(int hostId)
    {
        try
        {
            var host = await _hostService.GetHostById(hostId);
            if (host == null)
            {
                throw new VallalinNotFoundException($"Host with id {hostId} not found");
            }

            return await _agentService.GetBiosSettings(host);
        }
        catch
        {
            throw new VallalinBadRequestException("Устройство не поддерживает работу с настройками BIOS");
        }
    }

    /// <summary>
    /// The caller's IP address (which may be null) and user id are used only to tag the audit
    /// event; they play no part in the agent call.
    /// </summary>
    public async Task<HostBiosSettingsUpdateResponseModel> Update(int hostId, HostBiosSettingsUpdateModel hostBiosSettingsUpdateModel, string? ipAddress, int userId)
    {
        try
        {
            var host = await _hostService.GetHostById(hostId);
            if (host == null)
            {
                throw new VallalinNotFoundException($"Host with id {hostId} not found");
            }

            var result = await _agentService.UpdateBiosSettings(host, hostBiosSettingsUpdateModel);
            // Only a result that reports success produces an Info-severity event; a result that
            // does not report success is still returned to the caller, just without an event.
            if (result.IsOk())
            {
                var templateName = _hostEventMessageBuilder.BuildHostBiosSettingsUpdatedName();
                var templateDescription = _hostEventMessageBuilder.BuildHostBiosSettingsUpdatedDescription();
                // This inner try keeps a failed event write from reaching the outer catch, which
                // would otherwise turn a BIOS change the agent has already applied into a
                // bad-request error.
                try
                {
                    await _hostEventWriteRepository.GenerateEvent(host, templateName, templateDescription, Common.Enums.EventSeverity.Info, ipAddress, userId);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to write BIOS settings update event for host {hostId}", e);
                }
            }

            return result;
        }
        catch
        {
            throw new VallalinBadRequestException("Устройство не поддерживает работу с настройками BIOS");
        }
    }
}
