namespace Vallalin.Common.Profile
{
    /// <summary>
    /// One variable's source at a given list index.
    /// </summary>
    public class InventoryItemInfo
    {
        public int Index;
        public VariableInfo Var;
        public VariableSource Source;
    }
}
