/*
 * Snapshot of a variable's earlier value, its type name, its timestamp and its ReceivedData delta,
 * all set once in the constructor.
 */
using System;

namespace Vallalin.Common.Profile.Cache
{
    public class PrevVariable
    {
        public PrevVariable(object value, string type, DateTime timestamp, ReceivedData delta)
        {
            Value = value;
            Type = type;
            Timestamp = timestamp;
            Delta = delta;
        }

        public object Value { get; }
        public string Type { get; }
        public DateTime Timestamp { get; }
        public ReceivedData Delta { get; }
    }
}
