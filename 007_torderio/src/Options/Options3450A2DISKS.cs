/*
 * Options for the "3450a2id" verb: shared connection settings, an optional slot number that stays
 * 0 when omitted, and a verbose flag.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("3450a2id")]
    public class Options3450A2DISKS : OptionsBase
    {
        [Option('S', "slot", Required = false, HelpText = "CPU Slot No")]
        public int Slot { get; set; }
        
        [Option('v', "verbose", Required = false, Default = false, HelpText = "Debg output")]
        public bool Verbose { get; set; }
        
    }
}
