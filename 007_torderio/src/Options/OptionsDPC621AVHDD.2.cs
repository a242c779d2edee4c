/*
 * Command-line verb 3A_E4 for the drive query. Slot and Control are required integers that
 * ExecuteRun sends as hex bytes.
 */
using CommandLine;


namespace torderio.Options
{
    [Verb("3A_E4", HelpText = "DichtPierTronic DPC-621AV.")]
    public class OptionsDPC621AVHDD : Options
    {
        [Option('S', "Slot", Required = true, HelpText = "Diks slot.")]
        public int Slot { get; set; }

        [Option('C', "Control", Required = true, HelpText = "Control.")]
        public int Control { get; set; }
    }
}
