using Autofac;
using Vallalin.Common.ApiModels.Schedule;
using Vallalin.Common.Enums;
using Vallalin.SharedLogic.Schedule;
using Vallalin.SharedLogic.Schedule.Services;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// A stored schedule is read back by a new SchedulesEngine (as at every start) and runs when due,
/// runs again on ExecuteImmediately, and is then deleted. Its power-off action replays the host's
/// ipmitool stubs, and the control action confirms the power state.
/// </summary>
[Collection(nameof(SharedLogicContainer))]
public class ScheduleTests
{
    private readonly SharedLogicContainer _fixture;

    public ScheduleTests(SharedLogicContainer fixture) => _fixture = fixture;

    [Fact]
    public async Task StoredScheduleRunsWhenDueAndImmediatelyThenIsDeleted()
    {
        var host = await _fixture.AddHost(h => (h.IpAddress, h.DeviceMode) = ("127.0.0.3", null));
        var service = _fixture.Resolve<ScheduleService>();
        var schedule = await service.Create(new ScheduleModel
        {
            Name = "power off", Command = ScheduleCommand.PowerOff, Frequency = Frequency.Once, HostsIds = new HashSet<int> { host.Id },
            FromDate = DateTime.UtcNow, StartTime = DateTime.UtcNow.AddSeconds(2),
        });

        using var scope = _fixture.Container.BeginLifetimeScope(b => b.RegisterType<SchedulesEngine>());
        var engine = scope.Resolve<SchedulesEngine>();
        var finished = new SemaphoreSlim(0);
        var results = new List<(int, ScheduleStatus, ScheduleExecutionResult)>();
        engine.ScheduleExecutionFinished += e =>
        {
            results.AddRange(e.HostResults.Select(r => (r.Host.Id, r.Status, r.Result)));
            finished.Release();
            return Task.CompletedTask;
        };
        // After a run the engine stores the one-off schedule as Stopped.
        async Task Finished()
        {
            Assert.True(await finished.WaitAsync(TimeSpan.FromSeconds(30)));
            for (var i = 0; i < 100 && (await service.Get(schedule.Id)).State != ScheduleState.Stopped; i++)
                await Task.Delay(100);
        }

        await engine.RunAsync();
        await Finished();
        await service.ExecuteImmediately(schedule.Id);
        await Finished();
        Assert.Equal(2, results.Count);
        Assert.All(results, r => Assert.Equal((host.Id, ScheduleStatus.Success, ScheduleExecutionResult.ActionResultSuccess), r));

        Assert.Equal(new[] { host.Id }, (await service.Delete(schedule.Id)).HostsIds);
        Assert.Null(await service.Get(schedule.Id));
    }
}
