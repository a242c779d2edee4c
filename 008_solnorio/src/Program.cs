/*
 * Configures log4net, parses the verb and its options, and hands them to the matching command,
 * whose result becomes the process exit code.
 */
using System.Reflection;
using CommandLine;
using solnorio.Commands;
using solnorio.Options;
using log4net;

namespace solnorio
{
    class Program
    {
        private static void SetupLogging()
        {
            var repo = LogManager.GetRepository(Assembly.GetEntryAssembly());
            // The config path is relative to the current working directory, not to the
            // executable's folder.
            log4net.Config.XmlConfigurator.Configure(repo, new FileInfo("./log4net.config"));
        }

        private static async Task<int> Main(string[] args)
        {
            // Logging is configured before parsing so that the loggers used by the commands are
            // ready.
            SetupLogging();

            // Parse errors return exit code 1, and so do help or version requests, which the
            // parser also reports as errors.
            return await Parser.Default.ParseArguments<
                OptionsSaveBmcSettings,
                OptionsApplyBmcSettings,
                OptionsSaveBiosSettings,
                OptionsApplyBiosSettings>(args)
                .MapResult(
                    (OptionsSaveBmcSettings opts) => SaveBmcSettingsCommand.Run(opts),
                    (OptionsApplyBmcSettings opts) => ApplyBmcSettingsCommand.Run(opts),
                    (OptionsSaveBiosSettings opts) => SaveBiosSettingsCommand.Run(opts),
                    (OptionsApplyBiosSettings opts) => ApplyBiosSettingsCommand.Run(opts),
                    errs => Task.FromResult(1));
        }
    }
}
