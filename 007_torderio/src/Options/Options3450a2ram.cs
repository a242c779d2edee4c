/*
 * Options for the "3450a2ram" verb: shared connection settings plus an optional slot.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("3450a2ram")]
    public class Options3450A2RAM : OptionsBase
    {
        [Option('S', "slot", Required = false, HelpText = "CPU Slot No")]
        public int Slot { get; set; }
    }
}
