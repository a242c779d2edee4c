/*
 * Options for the "3450a2raid" verb: shared connection settings plus a verbose flag.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("3450a2raid")]
    public class Options3450A2RAID : OptionsBase
    {
        [Option('v', "verbose", Required = false, Default = false, HelpText = "Debg output")]
        public bool Verbose { get; set; }
    }
}
