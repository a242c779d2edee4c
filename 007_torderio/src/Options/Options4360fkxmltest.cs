/*
 * Standalone options for the "4360fkxmltest" verb with their own required host, username and
 * password. The class does not inherit OptionsBase, so it has no stub or model options.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("4360fkxmltest")]
    public class Options4360FKXMLTEST
    {
        [Option('H', "host", Required = true, HelpText = "Hostname")]
        public string Host { get; set; }

        [Option('U', "username", Required = true, HelpText = "Login")]
        public string Username { get; set; }

        [Option('P', "password", Required = true, HelpText = "Password")]
        public string Password { get; set; }
    }
}
