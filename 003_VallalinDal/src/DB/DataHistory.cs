/*
 * Holds one value recorded for a parameter of a host at a given timestamp; the constructor sets
 * every property, and none can change afterwards.
 */
namespace Vallalin.Dal.DB;

public class DataHistory
{
    public DataHistory(int hostId, long parameterId, DateTime timestamp, double value)
    {
        HostId = hostId;
        ParameterId = parameterId;
        Timestamp = timestamp;
        Value = value;
    }

    public int HostId { get; }
    public long ParameterId { get; }
    public DateTime Timestamp { get; }
    public double Value { get; }
}
