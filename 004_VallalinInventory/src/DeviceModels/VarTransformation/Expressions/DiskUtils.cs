/*
 * Formats a byte count as a human-readable size by dividing by 1000 per unit step and keeping only
 * the integer part.
 */
using System;
using System.Linq;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Expressions
{
    public class DiskUtils
    {
        /// <summary>
        /// Unit labels in ascending order, each 1000 times the previous one; the loop's position in
        /// this array picks the label.
        /// </summary>
        private string[] DiskSizeLevels = new string[] { "Байт", "Кбайт", "Мбайт", "Гбайт", "Тбайт", "Пбайт", "Эбайт", "Збайт", "Ибайт"};

        public string BytesToHumanReadable(object x)
        {
            if (x == null) return "Н/Д";
            ulong bytes;
            if (x is int || x is uint || x is long || x is ulong)
            {
                // Negative integers make Convert.ToUInt64 throw OverflowException.
                bytes = Convert.ToUInt64(x);
            }
            else
            {
                // Other inputs, such as the string "2048", are parsed from their ToString form;
                // text that is not a whole non-negative number throws.
                bytes = ulong.Parse(x.ToString());
            }

            // Example: 1536000 becomes 1536 and then 1, giving the third label; each step
            // truncates rather than rounds.
            foreach (var level in DiskSizeLevels)
            {
                if (bytes < 1000) return $"{bytes} {level}";
                bytes = bytes / 1000;
            }
            return $"{bytes} {DiskSizeLevels.Last()}";
        }
    }
}
