/*
 * Options for the "DPC621AVCPU" verb: shared connection settings, a required slot number and an
 * optional command string, whose help text offers ? for a list.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("DPC621AVCPU")]
    public class OptionsDPC621AVCPU : OptionsBase
    {
        [Option('S', "slot", Required = true, HelpText = "CPU Slot No")]
        public int Slot { get; set; }

        
        [Option('C', "command", Required = false, HelpText = "Command or ? for command list")]
        public string Command { get; set; }
    }
}
