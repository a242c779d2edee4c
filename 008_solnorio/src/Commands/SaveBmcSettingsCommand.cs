/*
 * Fetches the BMC configuration backup through a session-based REST API and prints it on stdout.
 * Run logs in and turns the CSRFToken from the login response into an X-CSRFTOKEN header. It then
 * calls backup_config and download_config, in that order, with the same header. The downloaded
 * text is printed unchanged if IsResultValid accepts it; each failure path writes an #ERROR# line
 * to stderr and returns 1.
 */
using System.Net.Http;
using solnorio.Options;
using Vallalin.Common.Exceptions;
using Newtonsoft.Json.Linq;
using Vallalin.Common.Services;
using solnorio.Commands;
using Vallalin.Common.Utils;
using solnorio.Exceptions;
using log4net;

namespace solnorio.Commands
{
    class SaveBmcSettingsCommand
    {
         private static readonly ILog _log = LogManager.GetLogger(typeof(ApplyBmcSettingsCommand));
        public static async Task<int> Run(OptionsSaveBmcSettings opts)
        {
            int resCode = 0;
            try
            {

                RestClient restClient = new RestClient(opts.Host, opts.Protocol, opts.Username, opts.Password, false);

                string loginUrl = $"api/arbf/session?username={Uri.EscapeDataString(opts.Username)}&password={Uri.EscapeDataString(opts.Password)}";

                // Only the password is masked; the host and protocol are logged as given.
                _log.Debug($"Login url: api/arbf/session?username={opts.Username}&password=***, host:{opts.Host}, protocol:{opts.Protocol}");

                var loginResponse = await restClient.RequestCommandAsync(loginUrl, HttpMethod.Post.ToString(), null, null, null, null, 60000).ConfigureAwait(false);

                if (loginResponse["CSRFToken"] is not null) 
                {
                    string token = loginResponse["CSRFToken"].Value<string>();
                    var headers = new Dictionary<string, string>
                    {
                        {"X-CSRFTOKEN", token}
                    };
                    _log.Debug("Starting: api/maintenance/backup_config");
                    // opts.Parameters is sent as the PUT body. The call's result is discarded, so
                    // only an exception from it stops the flow before the download.
                    await restClient.RequestCommandAsync("api/maintenance/backup_config", HttpMethod.Put.ToString(), opts.Parameters, headers).ConfigureAwait(false);
                    _log.Debug("Starting: api/maintenance/download_config");
                    // The response is read as plain text, since IsResultValid also accepts content
                    // that is not a JSON object.
                    var result = await restClient.RequestCommandWithStringResultAsync("api/maintenance/download_config", HttpMethod.Get.ToString(), default, headers).ConfigureAwait(false);
                    _log.Debug("Finished: api/maintenance/download_config");

                    if (IsResultValid(result))
                        await StdWriter.WriteDataToStdOut(result).ConfigureAwait(false);
                    else
                    {
                        await StdWriter.WriteErrorToStdErr("#ERROR#: FAIL").ConfigureAwait(false);
                        resCode = 1;
                    }
                }
                else 
                {
                    await StdWriter.WriteErrorToStdErr("#ERROR#: CSRFToken is missing").ConfigureAwait(false);
                    resCode = 1;
                }
            }
            catch (VallalinNotAuthorizedException)
            {
                await StdWriter.WriteErrorToStdErr("#ERROR#: Authentication failed").ConfigureAwait(false);
                resCode = 1;
            }
            catch (Exception ex)
            {
                await StdWriter.WriteErrorToStdErr($"#ERROR#: Generic error {ex}").ConfigureAwait(false);
                resCode = 1;
            }

            return resCode;
        }

        /// <summary>
        /// {"error":"x"} returns false and {"a":1} returns true. Plain text or a JSON array makes
        /// JObject.Parse throw, which is caught and counts as valid.
        /// </summary>
        private static bool IsResultValid(string result)
        {
            try 
            {
                var jobj = JObject.Parse(result);
                if (jobj.ContainsKey("error"))
                    return false;
            }
            catch (Exception) //seems to be a normal settings string
            {
                return true;
            }
            return true;
        }
    }
}
