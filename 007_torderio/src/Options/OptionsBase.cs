/*
 * Holds the settings shared by the verbs that inherit this class: a required host, username and
 * password, plus optional stub folder, stub mode, model name and host type strings.
 */
using CommandLine;
using Vallalin.Common.Stubs;

namespace torderio.Options;

public class OptionsBase
{
    [Option('H', "host", Required = true, HelpText = "Hostname")]
    public string Host { get; set; }

    [Option('U', "username", Required = true, HelpText = "Login")]
    public string Username { get; set; }

    [Option('P', "password", Required = true, HelpText = "Password")]
    public string Password { get; set; }

    [Option("stub-path", Required = false, HelpText = "Path to stubs directory")]
    public string StubFolderPath { get; set; }
    
    [Option("stubs-mode", Required = false, HelpText = "Stub Mode: Disabled, UseStubData, CollectStubData")]
    public string StubModeStr { get; set; }
    
    [Option("model-name", Required = false, HelpText = "Model name")]
    public string ModelName { get; set; }
    
    [Option("host-type", Required = false, HelpText = "Host type: server, storage, switch, ups")]
    public string HostType { get; set; }


    /// <summary>
    /// An unset or empty --stubs-mode means Disabled. Any other text goes to Enum.Parse, which is
    /// case-sensitive here and throws ArgumentException for names outside StubMode.
    /// </summary>
    public StubMode StubMode => string.IsNullOrEmpty(StubModeStr) ? StubMode.Disabled : Enum.Parse<StubMode>(StubModeStr);
}
