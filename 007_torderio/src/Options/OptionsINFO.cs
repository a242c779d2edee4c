/*
 * Options for the "info" verb: shared connection settings, a required model and command, an
 * optional slot that stays 0 when omitted, and a test-mode flag. Info.ExecuteRun matches Model
 * without regard to case, and "?" returns the model list.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("info", HelpText = "Get info from model by command" )]
    public class OptionsINFO : OptionsBase
    {
        [Option('M', "model", Required = true, HelpText = "Model or ? for model list")]
        public string Model { get; set; }

        
        [Option('C', "command", Required = true, HelpText = "Command or ? for command list")]
        public string Command { get; set; }

        [Option('S', "slot", Required = false, HelpText = "Slot No")]
        public int Slot { get; set; }
        
        [Option('T', "test", Required = false, HelpText = "Test mode", Default = false)]
        public bool TestMode { get; set; }
    }
}
