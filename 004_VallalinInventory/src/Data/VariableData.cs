/*
 * One collected value: the variable, its optional numeric or string index, the received data and
 * its source.
 */
using Vallalin.Common.Profile;

namespace Vallalin.Inventory.Data
{
    public class VariableData
    {
        public int? Index;
        public string StringIndex;
        public VariableInfo Var;
        public ReceivedData Data;
        public VariableSource Source;
    }
}
