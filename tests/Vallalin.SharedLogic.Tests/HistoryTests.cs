using Npgsql;
using Vallalin.Common.Services.Config;
using Vallalin.Dal.DB;
using Vallalin.Dal.Repositories.DataHistory;
using Vallalin.SharedLogic.Services;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// History rows are kept for the stored lifetime in hours (720 by default).
/// </summary>
[Collection(nameof(SharedLogicContainer))]
public class HistoryTests
{
    private readonly SharedLogicContainer _fixture;

    public HistoryTests(SharedLogicContainer fixture) => _fixture = fixture;

    [Fact]
    public async Task CleanupPassKeepsRowsYoungerThanTheLifetime()
    {
        const int hostId = 990022;
        // Each row's parameter id is also its age in hours, so the row that is left names the one
        // that was kept. 1 h is under the 720 h default and 800 h is over it.
        await _fixture.Resolve<DataHistoryRepository>().AddHistoryBatched(new[] { 1, 800 }.Select(hours =>
            new DataHistory(hostId, hours, DateTime.UtcNow.AddHours(-hours), 1)));

        // The routine is not awaited. The loop below polls up to 60 × 500 ms = 30 s and stops as
        // soon as the result is no longer "1,800".
        _ = _fixture.Resolve<HistoryDataCleanupService>().CleanUpRoutine(null);

        using var connection = new NpgsqlConnection(_fixture.Resolve<DbProperties>().ToConnectionString());
        connection.Open();
        using var command = new NpgsqlCommand("SELECT string_agg(parameter_id::text, ',') FROM data_history WHERE host_id = @h", connection);
        command.Parameters.AddWithValue("h", hostId);
        var left = "1,800";
        for (var i = 0; i < 60 && left == "1,800"; i++)
        {
            await Task.Delay(500);
            left = command.ExecuteScalar() as string;
        }
        Assert.Equal("1", left);
    }
}
