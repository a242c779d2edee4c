/*
 * Prints each line to the console and, when accumulation is switched on, also keeps a copy so that
 * GetAccumulatedLog can return the whole transcript afterwards.
 */
using System;
using System.Text;

namespace Vallalin.Inventory
{
    public class InventoryLogger
    {
        bool _accumulateLog;
        StringBuilder _sb;

        public InventoryLogger(bool accumulateLog)
        {
            _accumulateLog = accumulateLog;
            _sb = new StringBuilder();
        }

        public void WriteLine(string s)
        {
            Console.WriteLine(s);

            // When accumulation is off, the builder stays empty, so GetAccumulatedLog returns an
            // empty string.
            if(_accumulateLog)
            {
                _sb.AppendLine(s);
            }
        }

        public void ReadLine()
        {
            Console.ReadLine();
        }

        public string GetAccumulatedLog()
        {
            return _sb.ToString();
        }
    }
}
