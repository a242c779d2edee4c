/*
 * Performs a one-time system preparation when the repository reports one is pending. It deletes
 * and regenerates the machine id, writes a new random hostname, clears the pending flag and
 * reboots. Each shell step runs only when the previous one produced no error output. On the first
 * error it logs and stops, leaving the flag set, so a later Run starts again from the top.
 */
using Vallalin.Dal.Repositories.PrepareSystem;
using System;
using System.Linq;
using Vallalin.Common.ProcessUtils;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Services
{
    public class PrepareSystemService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(PrepareSystemService));

        private readonly PrepareSystemRepository _prepareSystemRepository;

        public PrepareSystemService(PrepareSystemRepository prepareSystemRepository)
        {
            _prepareSystemRepository = prepareSystemRepository;
        }

        public async Task Run()
        {
            try
            {
                if (await _prepareSystemRepository.ShouldGenerate().ConfigureAwait(false))
                {
                    Log.Debug("Запуск подготовки системы после выполнения команды prepare_system");

                    // Success here and in every later step is judged by the Error text, not an
                    // exit code: null or empty counts as success.
                    BashOutput output = Bash.Execute("rm -f /etc/machine-id");

                    if (string.IsNullOrEmpty(output.Error))
                    {
                        Log.Debug("Успешно удалён старый machine-id");

                        output = Bash.Execute("sudo dbus-uuidgen --ensure=/etc/machine-id");

                        Log.Debug("Установлен новый machine-id");

                        if (string.IsNullOrEmpty(output.Error))
                        {
                            string newHostName = "QUASAVO-" + GenerateStr();

                            output = Bash.Execute($"sh -c 'echo \"{newHostName}\" > /etc/hostname'");

                            if (string.IsNullOrEmpty(output.Error))
                            {
                                // The flag is cleared before rebooting so the next start does not
                                // repeat the preparation. If the reboot then reports an error, it
                                // is only logged and the flag stays cleared.
                                await _prepareSystemRepository.Save(false).ConfigureAwait(false);
                                
                                Log.Debug($"Изменён hostname на {newHostName}, запуск перезагрузки системы");

                                output = Bash.Execute("sudo reboot");

                                if (!string.IsNullOrEmpty(output.Error))
                                {
                                    Log.Error($"Error on reboot: {output.Error}");
                                }
                            }
                            else
                            {
                                Log.Error($"Error on updating '/etc/hostname': {output.Error}");
                            }
                        }
                        else
                        {
                            Log.Error($"Error on machine-id generation: {output.Error}");
                        }
                    }
                    else
                    {
                        Log.Error($"Error on removing '/etc/machine-id' file: {output.Error}");
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions, including repository failures, are logged and not rethrown, so Run
                // never fails for its caller.
                Log.Error(e);
            }
        }
        private string GenerateStr()
        {
            // Thirty-six possible characters in six positions give 36^6 = 2,176,782,336
            // combinations.
            var random = new Random();
            // Six characters, each drawn from uppercase A to Z and 0 to 9, for example
            // "QUASAVO-7QK2ZA". The value is random, not guaranteed unique.
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 6).Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
