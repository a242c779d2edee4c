/*
 * Options for the "3450a2pd" verb. They pick the controller by its 0-based position in the
 * controller list, set a MaxSlot floor for the padded slot array, and turn on verbose command
 * echo.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("3450a2pd")]
    public class Options3450A2RAIDPD : OptionsBase
    {
        [Option('C', "controller", Required = false, Default = 0, HelpText = "0-based controller no")]
        public int ControllerNo { get; set; }
        
        [Option('M', "max-slot", Required = false, Default = (byte)0, HelpText = "max-slot (0-based)")]
        public byte MaxSlot { get; set; }

        [Option('v', "verbose", Required = false, Default = false, HelpText = "Debg output")]
        public bool Verbose { get; set; }
    }
}
