/*
 * Options for the "ramInfo" verb: shared connection settings plus an optional slot.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("ramInfo")]
    public class OptionsRAMINFO : OptionsBase
    {
        [Option('S', "slot", Required = false, HelpText = "CPU Slot No")]
        public int Slot { get; set; }
    }
}
