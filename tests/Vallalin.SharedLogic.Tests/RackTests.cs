using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Dal.Repositories.Host;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Services;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// A rack (the baseline schema's group type 1) is created with two hosts, which get its id, and shows
/// through ToModel (its hosts' "1U" models fill two units) when read back by GetAll; a second rack created
/// with one of them takes it out of the first; the other moves over: both racks' host sets and its RackId follow;
/// an update that drops it again clears its RackId.
/// </summary>
[Collection(nameof(SharedLogicContainer))]
public class RackTests
{
    private readonly SharedLogicContainer _fixture;

    public RackTests(SharedLogicContainer fixture) => _fixture = fixture;

    [Fact]
    public async Task RackIsCreatedWithTwoHostsAndOneMovesToAnotherRack()
    {
        var ids = new List<int>();
        foreach (var position in new[] { 1, 2 })
            ids.Add((await _fixture.AddHost(h => (h.IpAddress, h.PositionInRack, h.DeviceMode) = ("127.0.0.4", position, null))).Id);

        var groups = _fixture.Resolve<GroupService>();
        var rack = await groups.Create(new GroupModel { Name = "rack A", GroupType = 1, HostIdList = ids });
        Assert.Equal(ids.ToHashSet(), (await groups.GetGroup(rack.Id)).Hosts.Select(h => h.Id).ToHashSet());
        foreach (var id in ids)
            Assert.Equal(rack.Id, (await _fixture.Resolve<HostRepository>().FindOne(id)).RackId);
        var model = await (await groups.GetAll()).Single(g => g.Id == rack.Id)
            .ToModel(_fixture.Resolve<ProfileJsonDatabaseService>(), _fixture.Resolve<HostService>());
        Assert.Equal(ids.ToHashSet(), model.HostIdList.ToHashSet());
        Assert.Equal(2, model.OccupiedUnits);

        var other = await groups.Create(new GroupModel { Name = "rack B", GroupType = 1, HostIdList = new List<int> { ids[1] } });
        Assert.Equal(new[] { ids[0] }, (await groups.GetGroup(rack.Id)).Hosts.Select(h => h.Id));
        Assert.Equal(new[] { other.Id }, (await groups.GetByHost(ids[1])).Select(g => g.Id));
        await _fixture.Resolve<HostService>().MoveToAnotherRack(ids[0], new MoveToAnotherRackModel { RackId = other.Id, PositionInRack = 5 });
        Assert.Empty((await groups.GetGroup(rack.Id)).Hosts);
        Assert.Equal(ids.ToHashSet(), (await groups.GetGroup(other.Id)).Hosts.Select(h => h.Id).ToHashSet());
        Assert.Equal(other.Id, (await _fixture.Resolve<HostRepository>().FindOne(ids[0])).RackId);

        await groups.UpdateGroup(new GroupModel { Id = other.Id, GroupType = 1, HostIdList = new List<int> { ids[1] } });
        Assert.Null((await _fixture.Resolve<HostRepository>().FindOne(ids[0])).RackId);
    }
}
