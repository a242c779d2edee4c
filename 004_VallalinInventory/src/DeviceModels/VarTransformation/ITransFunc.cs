/*
 * Transforms an input value using string arguments and returns the result.
 */
namespace Vallalin.Inventory.DeviceModels.VarTransformation;

public interface ITransFunc
{
    public object Exec(object inValue, string[] args);
}
