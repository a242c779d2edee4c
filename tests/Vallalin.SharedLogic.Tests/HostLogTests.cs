using System.IO.Compression;
using Vallalin.SharedLogic.Services;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

[Collection(nameof(SharedLogicContainer))]
public class HostLogTests
{
    private readonly SharedLogicContainer _fixture;

    public HostLogTests(SharedLogicContainer fixture) => _fixture = fixture;

    /// <summary>
    /// The full host log (the one notification rules attach) names the model, profile, blocks
    /// and variables of the host with their entity types in id_map_{host id}.csv.
    /// </summary>
    [Fact]
    public async Task FullHostLogMapsTheIdsOfTheHostsProfile()
    {
        var host = await _fixture.AddHost();

        var log = await _fixture.Resolve<HostLogService>().GetFullHostLog(host.Id);

        using var zip = new ZipArchive(new MemoryStream(log.Content));
        using var reader = new StreamReader(zip.GetEntry($"id_map_{host.Id}.csv")!.Open());
        var types = (await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => l.Split(',')[0]).Distinct();
        Assert.Equal(new[] { "Model", "Profile", "Block", "Variable" }, types);
    }
}
