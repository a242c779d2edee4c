using Vallalin.Dal.DB.Enums;
using System;

namespace Vallalin.SharedLogic.Converters
{
    /// <summary>
    /// Maps the exact upper-case strings DYNAMIC, STATIC, SIMPLE and INVENTORY_AND_ADDITIONAL to Nature; matching is
    /// case-sensitive, so "dynamic" or null falls to the default and throws NotSupportedException.
    /// </summary>
    public static class StringToNatureConverter
    {
        public static Nature Convert(string natureStr)
        {
            switch (natureStr)
            {
                case "DYNAMIC":
                    return Nature.DYNAMIC;
                case "STATIC":
                    return Nature.STATIC;
                case "SIMPLE":
                    return Nature.SIMPLE;
                case "INVENTORY_AND_ADDITIONAL":
                    return Nature.INVENTORY_AND_ADDITIONAL;
                default:
                    throw new NotSupportedException($"not supported nature {natureStr}");
            }
        }

    }
}
