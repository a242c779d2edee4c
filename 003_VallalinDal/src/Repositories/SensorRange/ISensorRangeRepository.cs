/*
 * Sensor range store: list or delete all ranges of a host, get one by id or all of them, and save
 * one or many.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.SensorRange;

public interface ISensorRangeRepository
{
    Task<IList<SensorRangeEntity>> FindAllByHostId(int hostId);

    Task Save(SensorRangeEntity range);

    Task Save(IEnumerable<SensorRangeEntity> ranges);

    Task<SensorRangeEntity> Get(int id);

    Task<IList<SensorRangeEntity>> GetAll();

    Task DeleteAllByHostId(int hostId);
}
