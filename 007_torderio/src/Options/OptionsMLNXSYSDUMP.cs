/*
 * Standalone options for the "mlnxsysdump" verb. The class does not derive from OptionsBase, so it
 * declares its own required host, username and password plus its connection and output settings.
 * Here -S is the SSH port (default 22) and -T is the protocol (default "https"), unlike the slot
 * and test-mode meanings these letters carry in other verbs.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("mlnxsysdump")]
    public class OptionsMLNXSYSDUMP
    {
        [Option('H', "host", Required = true, HelpText = "Hostname")]
        public string Host { get; set; }

        [Option('U', "username", Required = true, HelpText = "Login")]
        public string Username { get; set; }

        [Option('P', "password", Required = true, HelpText = "Password")]
        public string Password { get; set; }

        [Option('T', "protocol", Required = false, HelpText = "Protocol", Default="https")]
        public string Protocol { get; set; }
        
        [Option('S', "sshPort", Required = false, HelpText = "Ssh port", Default=22)]
        public int SshPort { get; set; }

        [Option('R', "port", Required = false, HelpText = "Port", Default=-1)]
        public int Port { get; set; }

        [Option('O', "output", Required = false, HelpText = "Output file")]
        public string OutFileName { get; set; }
        
        /// <summary>
        /// On the command line this is -D/--debug, though the property is named SkipDumpGeneration.
        /// </summary>
        [Option('D', "debug", Required = false, HelpText = "Only download (skip dump generation)", Default=false)]
        public bool SkipDumpGeneration { get; set; }
        
        [Option('X', "stdout", Required = false, HelpText = "Dump to stdout", Default=false)]
        public bool useStdOut { get; set; }
        
        [Option('F', "tmpfile", Required = false, HelpText = "Dump to temp file and print its full name", Default=false)]
        public bool useTempFile { get; set; }

    }
}
