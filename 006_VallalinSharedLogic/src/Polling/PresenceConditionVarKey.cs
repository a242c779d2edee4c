namespace Vallalin.SharedLogic.Polling
{
    /// <summary>
    /// A list-block variable collected for a presence condition, at one index (or string index).
    /// </summary>
    public class PresenceConditionVarKey
    {
        public string Name { get; }
        public int? Index { get; }
        public string StringIndex { get; }

        public PresenceConditionVarKey(string name, int? index, string stringIndex = null)
        {
            Name = name;
            Index = index;
            StringIndex = stringIndex;
        }
    }

    /// <summary>
    /// Keys are equal when name, index and string index are all equal (names compared ordinally).
    /// </summary>
    public class PresenceConditionVarKeyComparer : IEqualityComparer<PresenceConditionVarKey>
    {
        public bool Equals(PresenceConditionVarKey x, PresenceConditionVarKey y) =>
            ReferenceEquals(x, y) || x != null && y != null && x.Name == y.Name && x.Index == y.Index && x.StringIndex == y.StringIndex;

        public int GetHashCode(PresenceConditionVarKey obj) => HashCode.Combine(obj.Name, obj.Index, obj.StringIndex);
    }
}
