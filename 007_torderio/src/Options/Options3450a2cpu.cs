/*
 * Options for the "3450a2cpu" verb: shared connection settings plus an optional slot.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("3450a2cpu")]
    public class Options3450A2CPU : OptionsBase
    {
        [Option('S', "slot", Required = false, HelpText = "CPU Slot No")]
        public int Slot { get; set; }
    }
}
