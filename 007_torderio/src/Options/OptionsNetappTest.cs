/*
 * Standalone options for the "netapptest" verb. The class does not inherit OptionsBase, so it
 * declares its own required host, username and password, adds a required system id, and has no
 * stub settings.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("netapptest")]
    public class OptionsNETAPPTEST
    {
        [Option('H', "host", Required = true, HelpText = "Hostname")]
        public string Host { get; set; }

        [Option('U', "username", Required = true, HelpText = "Login")]
        public string Username { get; set; }

        [Option('P', "password", Required = true, HelpText = "Password")]
        public string Password { get; set; }

        [Option('S', "system-id", Required = true, HelpText = "Netapp machine System Id")]
        public string SystemId { get; set; }
    }
}
