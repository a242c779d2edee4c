/*
 * Joins the elements of an object array with ", ". Arrays of reference types such as string[] also
 * match through array covariance; any other input gives null.
 */
using System.Linq;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Funcs
{
    public class ArrayToStringFunc : ITransFunc
    {
        public object Exec(object inValue, string[] args)
        {
            if (inValue is object[] arr)
            {
                return string.Join(", ", arr);
            }
            return null;
        }
    }
}
