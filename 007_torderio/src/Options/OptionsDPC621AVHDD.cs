/*
 * Options for the "DPC621AVHDD" verb: shared connection settings plus two required integers, the
 * slot (-S) and the control number (-C, long name --Control).
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("DPC621AVHDD")]
    public class OptionsDPC621AVHDD : OptionsBase
    {
        [Option('S', "slot", Required = true, HelpText = "HDD Slot No")]
        public int Slot { get; set; }

        
        [Option('C', "Control", Required = true, HelpText = "HDD Control No")]
        public int Control { get; set; }
    }
}
