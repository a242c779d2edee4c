/*
 * Plain record tying a variable and a block to an optional numeric or string index.
 */
namespace Vallalin.Inventory.Data
{
    public class DeviceModelParameterInfo
    {
        public int Id;
        public int VarId;
        public int BlockId;
        public int? Index;
        public string StringIndex;
        public string OriginalSource;
    }
}
