/*
 * Options for the "DPC621AVRAM" verb: shared connection settings, a required slot number and an
 * optional command string, whose help text offers ? for a list.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("DPC621AVRAM")]
    public class OptionsDPC621AVRAM : OptionsBase
    {
        [Option('S', "slot", Required = true, HelpText = "RAM Slot No")]
        public int Slot { get; set; }

        
        [Option('C', "command", Required = false, HelpText = "Command or ? for command list")]
        public string Command { get; set; }
    }
}
