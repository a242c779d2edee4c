/*
 * Names a block and a variable, with an optional int index.
 */
namespace Vallalin.Common.ApiModels.Host
{
    public class SetHostConfigurationModel
    {
        public string BlockName { get; set; }
        public string VarName { get; set; }
        public int? Index { get; set; }
    }
}
