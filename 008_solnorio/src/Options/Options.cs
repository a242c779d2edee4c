/*
 * Declares the four command-line verbs and their options for the CommandLine parser; each class
 * feeds one command's Run method. Every verb requires host, username and password, and takes an
 * optional protocol that defaults to https. The BMC verbs add a parameters string or a settings
 * file path. The BIOS verbs add an optional Redfish base URL that stays null when it is not given.
 */
using CommandLine;

namespace solnorio.Options
{
    [Verb("saveBmcSettings", isDefault: false)]
    class OptionsSaveBmcSettings
    {
        /// <summary>
        /// The default! initializers only silence nullable warnings; the parser fills required
        /// options before a command runs.
        /// </summary>
        [Option('H', "host", Required = true, HelpText = "Hostname")]
        public string Host { get; set; } = default!;

        [Option('U', "username", Required = true, HelpText = "Login")]
        public string Username { get; set; } = default!;

        [Option('P', "password", Required = true, HelpText = "Password")]
        public string Password { get; set; } = default!;

        [Option("protocol", Required = false, Default = "https", HelpText = "Protocol")]
        public string Protocol { get; set; } = default!;

        /// <summary>
        /// Sent unchanged as the body of the backup_config request.
        /// </summary>
        [Option("parameters", Required = true, HelpText = "Parameters")]
        public string Parameters { get; set; } = default!;
    }

    [Verb("applyBmcSettings", isDefault: false)]
    class OptionsApplyBmcSettings
    {
        [Option('H', "host", Required = true, HelpText = "Hostname")]
        public string Host { get; set; } = default!;

        [Option('U', "username", Required = true, HelpText = "Login")]
        public string Username { get; set; } = default!;

        [Option('P', "password", Required = true, HelpText = "Password")]
        public string Password { get; set; } = default!;

        [Option("protocol", Required = false, Default = "https", HelpText = "Protocol")]
        public string Protocol { get; set; } = default!;

        /// <summary>
        /// This path is passed to the upload call.
        /// </summary>
        [Option("settings_file_path", Required = true, HelpText = "Path to settings file")]
        public string SettingsFilePath { get; set; } = default!;
    }

    [Verb("saveBiosSettings", isDefault: false)]
    class OptionsSaveBiosSettings
    {
        [Option('H', "host", Required = true, HelpText = "Hostname")]
        public string Host { get; set; } = default!;

        [Option('U', "username", Required = true, HelpText = "Login")]
        public string Username { get; set; } = default!;

        [Option('P', "password", Required = true, HelpText = "Password")]
        public string Password { get; set; } = default!;

        /// <summary>
        /// When omitted it stays null, and the command then builds its base URL from https and
        /// Host.
        /// </summary>
        [Option("redfish_api_base_url", Required = false, Default = null, HelpText = "Redfish API Base URL")]
        public string? BaseUrl { get; set; }

        [Option("protocol", Required = false, Default = "https", HelpText = "Protocol")]
        public string Protocol { get; set; } = default!;
    }

    [Verb("applyBiosSettings", isDefault: false)]
    class OptionsApplyBiosSettings
    {
        [Option('H', "host", Required = true, HelpText = "Hostname")]
        public string Host { get; set; } = default!;

        [Option('U', "username", Required = true, HelpText = "Login")]
        public string Username { get; set; } = default!;

        [Option('P', "password", Required = true, HelpText = "Password")]
        public string Password { get; set; } = default!;

        [Option("protocol", Required = false, Default = "https", HelpText = "Protocol")]
        public string Protocol { get; set; } = default!;

        /// <summary>
        /// The file is read as text and posted as the BIOS settings body.
        /// </summary>
        [Option("settings_file_path", Required = true, HelpText = "Path to settings file")]
        public string SettingsFilePath { get; set; } = default!;

        /// <summary>
        /// When set, it replaces the https-plus-host base, and its path is used to trim the request
        /// path.
        /// </summary>
        [Option("redfish_api_base_url", Required = false, Default = null, HelpText = "Redfish API Base URL")]
        public string? BaseUrl { get; set; }
    }
}
