using System.Text;
using Vallalin.Common.ApiModels;
using Vallalin.Dal.DB;
using Vallalin.Dal.Extensions;
using log4net;

namespace Vallalin.Dal.Repositories.DataHistory;

/// <summary>
/// Readings of host parameters over time, kept in table data_history (timestamps in UTC).
/// DataHistory is no entity, so rows are written and read with SQL.
/// </summary>
public class DataHistoryRepository
{
    private const int BatchSize = 500;

    private static readonly ILog _log = LogManager.GetLogger(typeof(DataHistoryRepository));

    private readonly DbContext _dbContext;

    public DataHistoryRepository(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Inserts the readings in one transaction, BatchSize rows per statement.
    /// </summary>
    public async Task AddHistoryBatched(IEnumerable<DB.DataHistory> history)
    {
        using var session = _dbContext.OpenSession();
        using var transaction = session.BeginTransaction();
        foreach (var batch in history.Chunk(BatchSize))
        {
            var sql = new StringBuilder("INSERT INTO data_history (host_id, parameter_id, ts, value) VALUES ");
            sql.Append(string.Join(",", batch.Select((_, i) => $"(:h{i}, :p{i}, :t{i}, :v{i})")));
            var query = session.CreateSQLQuery(sql.ToString());
            for (var i = 0; i < batch.Length; i++)
            {
                query.SetParameter($"h{i}", batch[i].HostId)
                    .SetParameter($"p{i}", batch[i].ParameterId)
                    .SetParameter($"t{i}", batch[i].Timestamp)
                    .SetParameter($"v{i}", batch[i].Value);
            }

            await query.ExecuteUpdateAsync().ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Averages the readings of each parameter over intervals of sec seconds between from and to,
    /// and keeps the latest maxPoints of them per parameter, in time order.
    /// </summary>
    public async Task<IDictionary<long, IList<DataPoint>>> GetPlotData(ISet<long> paramIds, int hostId, DateTime from,
        DateTime to, int maxPoints, int sec)
    {
        var result = new Dictionary<long, IList<DataPoint>>();
        if (paramIds.Count == 0)
        {
            return result;
        }

        using var session = _dbContext.OpenSession();
        var rows = await session.CreateSQLQuery(
                "SELECT parameter_id, to_timestamp(floor(extract(epoch FROM ts) / :sec) * :sec) AT TIME ZONE 'UTC' AS x, avg(value) AS y" +
                " FROM data_history WHERE host_id = :hostId AND parameter_id IN (:paramIds) AND ts >= :from AND ts <= :to" +
                " GROUP BY parameter_id, x ORDER BY parameter_id, x")
            .SetParameter("sec", sec)
            .SetParameter("hostId", hostId)
            .SetParameterList("paramIds", paramIds)
            .SetParameter("from", from)
            .SetParameter("to", to)
            .ListAsync<object[]>().ConfigureAwait(false);

        foreach (var group in rows.GroupBy(row => Convert.ToInt64(row[0])))
        {
            result[group.Key] = group.TakeLast(maxPoints)
                .Select(row => new DataPoint { X = ((DateTime)row[1]).GetUtcTime(), Y = Convert.ToDouble(row[2]) })
                .ToList();
        }

        return result;
    }

    /// <summary>
    /// Deletes the readings of hosts that no longer exist.
    /// </summary>
    public Task Cleanup() => Execute("DELETE FROM data_history WHERE host_id NOT IN (SELECT id FROM hosts)", null);

    public Task Cleanup(DateTime olderThanUtc) => Execute("DELETE FROM data_history WHERE ts < :olderThan", olderThanUtc);

    private async Task Execute(string sql, DateTime? olderThan)
    {
        using var session = _dbContext.OpenSession();
        using var transaction = session.BeginTransaction();
        var query = session.CreateSQLQuery(sql);
        if (olderThan.HasValue)
        {
            query.SetParameter("olderThan", olderThan.Value);
        }

        var deleted = await query.ExecuteUpdateAsync().ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
        _log.Debug($"Deleted {deleted} history rows");
    }
}
