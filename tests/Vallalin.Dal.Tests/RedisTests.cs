using Newtonsoft.Json.Linq;
using Vallalin.Common.Enums;
using Vallalin.Dal.Redis.Data;
using Vallalin.Dal.Redis.Repositories;
using Xunit;

namespace Vallalin.Dal.Tests;

[Collection(nameof(DalContainer))]
public class RedisTests
{
    private readonly DalContainer _dal;

    public RedisTests(DalContainer dal) => _dal = dal;

    [Fact]
    public async Task StateJsonRoundTrips()
    {
        // Ids 9001 and 9002 are kept apart so the two round-trip tests never touch each other's
        // keys.
        var repository = _dal.Resolve<StateJsonRedisRepository>();
        await repository.SaveSafe(9001, new JObject { ["monitoring"] = new JObject { ["deviceStatus"] = "Ok" } });

        var read = await repository.GetStateJson(9001);
        // The key is removed before asserting, so a failed assert does not leave it behind.
        await repository.Remove(9001);

        Assert.Equal("Ok", read["monitoring"]!["deviceStatus"]!.Value<string>());
        // After Remove, a read returns null instead of throwing.
        Assert.Null(await repository.GetStateJson(9001));
    }

    [Fact]
    public async Task HostStatusRoundTrips()
    {
        var repository = _dal.Resolve<HostStatusRepository>();
        await repository.Save(new HostStatusData(9002, HostStatus.Offline, "no answer"));

        var read = await repository.FindOne(9002);

        Assert.True(repository.Exists(9002));
        Assert.Equal("Offline", read.Status);
        Assert.Equal("no answer", read.Info);
        await repository.Remove(9002);
        Assert.False(repository.Exists(9002));
    }

    [Fact]
    public async Task PublishedMessageReachesTheSubscriber()
    {
        var repository = _dal.Resolve<RedisPubSubRepository>();
        var received = new TaskCompletionSource<int>();
        // A fresh channel per run keeps messages from other subscribers or earlier runs out of
        // this test.
        var channel = $"dal-test-{Guid.NewGuid()}";
        // TrySetResult tolerates a second delivery, where SetResult would throw.
        repository.Sub<int>(channel, hostId => received.TrySetResult(hostId));

        repository.Pub(channel, 42);

        // The five-second delay makes a lost message fail the test instead of hanging it;
        // Assert.Same checks that the received task finished first.
        Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
        Assert.Equal(42, received.Task.Result);
    }
}
