/*
 * Returns the first letter of the scope's enum name, in upper case, as a one-character code.
 */
using System;
using Vallalin.Common.Profile;

namespace Vallalin.Inventory.DeviceModels
{
    public static class VariableExtensions
    {
        public static string ToSingleChar(this VariableScope scope)
        {
            return scope.ToString()[..1].ToUpper();
        }
    }
}
