/*
 * Model name, description and form factor reported in device state.
 */
namespace Vallalin.Inventory.Data.State
{
    public class ModelStateInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string FormFactor { get; set; }
    }
}
