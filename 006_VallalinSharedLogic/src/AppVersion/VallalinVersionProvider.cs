/*
 * Reports the installed application version from the version repository and the newest upgradable
 * package version found through apt. Both apt commands run through ExecuteBash, which logs errors
 * and throws them only for non-background calls. Start launches one check on the thread pool and a
 * repeating timer. Both store their result in _newVersion, and GetNewVersion serves that cached
 * value once it is set. On Windows or inside Docker no apt check runs at all, and GetNewVersion
 * returns null.
 */
using Vallalin.Common.ProcessUtils;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Threading;
using Vallalin.Common.Types;
using Vallalin.Common.Utils;
using Vallalin.Dal.Repositories.AppVersion;
using log4net;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.AppVersion
{
    internal class VallalinVersionProvider : IVallalinVersionProvider, IVallalinVersionChecker, IDisposable
    {
        private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        private static readonly ILog Log = LogManager.GetLogger(typeof(VallalinVersionProvider));

        private readonly IAppVersionRepository _appVersionRepository;
        private readonly SequentialTimer _timer;

        /// <summary>
        /// Version and flag are swapped as one object, so a reader of this volatile field never
        /// sees a new Version paired with an old Initialized flag; the starting value marks no
        /// check as done yet.
        /// </summary>
        private volatile VersionWrapper _newVersion = new VersionWrapper(null, false);

        private class VersionWrapper
        {
            public string Version { get; }
            public bool Initialized { get; }

            public VersionWrapper(string version, bool initialized)
            {
                Version = version;
                Initialized = initialized;
            }
        }

        public VallalinVersionProvider(IAppVersionRepository appVersionRepository)
        {
            _appVersionRepository = appVersionRepository;
            _timer = new SequentialTimer();
        }

        public async Task<Version> GetVersion()
        {
            var appVersion = await _appVersionRepository.Get().ConfigureAwait(false);
            if (appVersion == null)
                appVersion = new Dal.DB.Entities.AppVersionEntity{ Value = "0.0.0.0" };

            Version.TryParse(appVersion.Value.Replace("-", ".").Replace("d", ""), out var version);
            return version;
        }

        public async Task<string> GetRawVersion()
        {
            var appVersion = await _appVersionRepository.Get().ConfigureAwait(false);
            if (appVersion == null)
                appVersion = new Dal.DB.Entities.AppVersionEntity { Value = "0.0.0.0" };

            return appVersion.Value;
        }

        /// <summary>
        /// If no check has finished yet, this runs apt synchronously in non-background mode, so any
        /// stderr output throws and leaves the cache uninitialized for the next call.
        /// </summary>
        public string GetNewVersion()
        {
            if (IsWindows || Docker.IsInDocker)
                return null;

            if (_newVersion.Initialized)
                return _newVersion.Version;

            string version = GetNewVersionInternal(false);
            _newVersion = new VersionWrapper(version, true);
            return _newVersion.Version;
        }

        /// <summary>
        /// The first check runs at once on the thread pool instead of waiting a full timer
        /// interval. Its exceptions are discarded, which leaves the cache uninitialized.
        /// </summary>
        public void Start()
        {
            if (!IsWindows && !Docker.IsInDocker)
            {
                _timer.Tick += OnVersionCheckTimerTick;
                _timer.ChangeTimeout(TimeSpan.FromMinutes(UpdatePackageVersionConfig.NewPackageCheckInternvalInMinutes));

                Task.Run(() =>
                {
                    try
                    {
                        var version = GetNewVersionInternal();
                        _newVersion = new VersionWrapper(version, true);
                    }
                    catch {}
                });
            }            
        }

        /// <summary>
        /// The timeout is set to infinite after unsubscribing and before disposal, so no further
        /// tick is scheduled on a timer being torn down.
        /// </summary>
        public void Dispose()
        {
            _timer.Tick -= OnVersionCheckTimerTick;
            _timer.ChangeTimeout(System.Threading.Timeout.InfiniteTimeSpan);

            _timer.Dispose();
        }

        /// <summary>
        /// Runs "apt-get update" first, so that "apt list --upgradable" reflects current package
        /// lists. The configured package's version is then extracted from standard output.
        /// </summary>
        private static string GetNewVersionInternal(bool background = true)
        {
            ExecuteBash(background, "sudo apt-get update");
            BashOutput newVersionOutput = ExecuteBash(background, "sudo apt list --upgradable");
            var version = BashHelper.ExtractPackageVersion(newVersionOutput.Standard, UpdatePackageVersionConfig.PackageName);
            return version;
        }

        /// <summary>
        /// Any non-blank stderr counts as an error, even when the command succeeded.
        /// </summary>
        private static BashOutput ExecuteBash(bool background, string command)
        {
            BashOutput bashOutput = null;
            TimeSpan time = Executor.ExecuteWithTiming(() =>
            {
                bashOutput = Bash.Execute(command);
            });
            Log.Debug($"{command} takes {time} to be executed");
            if (!string.IsNullOrWhiteSpace(bashOutput.Error))
            {
                Log.Error($"Error during '{command}' execution: " + bashOutput.Error);
                if (!background)
                {
                    throw new Vallalin.Common.Exceptions.VallalinBadRequestException(bashOutput.Error);
                }
            }

            return bashOutput;
        }

        /// <summary>
        /// Runs in background mode, so apt errors are only logged and the previous cached value is
        /// replaced with whatever version the extraction returns.
        /// </summary>
        private Task OnVersionCheckTimerTick(SequentialTimer arg)
        {
            string version = GetNewVersionInternal();
            _newVersion = new VersionWrapper(version, true);
            return Task.CompletedTask;
        }
    }

    public interface IVallalinVersionChecker
    {
        void Start();
    }
}
