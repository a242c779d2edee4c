/*
 * Accepts only six digits, a hyphen and three digits, such as "123456-789"; null, empty or
 * whitespace input returns false without matching.
 */
using System.Text.RegularExpressions;

namespace Vallalin.SharedLogic.Types
{
    public static class WarrantySerialNumberValidator
    {
        private static readonly Regex SerialNumberValidator =new Regex(@"^\d{6}-\d{3}$");

        public static bool Validate(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return false;
            }

            return SerialNumberValidator.IsMatch(serialNumber);
        }
    }
}
