namespace Vallalin.Common.Profile
{
    /// <summary>
    /// One variable's source at a given list index.
    /// </summary>
    public class InventoryItemInfo
    {
        /// <summary>
        /// Null for items keyed by StringIndex.
        /// </summary>
        public int? Index;
        public string StringIndex;
        public VariableInfo Var;
        public VariableSource Source;
    }
}
