/*
 * Restores BMC settings by uploading a configuration file through a session-based REST API. Run
 * logs in with the credentials in the query string and takes the CSRFToken from the login
 * response. It sends that token as the X-CSRFTOKEN header on the upload call, and IsResultValid
 * then judges the upload response. Each failure path writes one #ERROR# line to stderr and yields
 * exit code 1, while success prints OK and yields 0.
 */
using System.Net.Http;
using solnorio.Options;
using Vallalin.Common.Exceptions;
using Newtonsoft.Json.Linq;
using solnorio.Commands;
using Vallalin.Common.Utils;
using solnorio.Exceptions;
using log4net;
using static System.Net.Mime.MediaTypeNames;
using System;
using Newtonsoft.Json;
using Vallalin.Common.Services;

namespace solnorio.Commands
{
    class ApplyBmcSettingsCommand
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ApplyBmcSettingsCommand));
        public static async Task<int> Run(OptionsApplyBmcSettings opts)
        {
            int resCode = 0;
            try
            {
                RestClient restClient = new RestClient(opts.Host, opts.Protocol, opts.Username, opts.Password, false);

                // The credentials travel in the query string and are URL encoded, so characters
                // like '&' or '#' in them do not alter the request.
                string loginUrl = $"api/arbf/session?username={Uri.EscapeDataString(opts.Username)}&password={Uri.EscapeDataString(opts.Password)}";

                // The debug line masks the password, while the real value goes only into loginUrl.
                _log.Debug($"Login url: api/arbf/session?username={opts.Username}&password=***");

                var loginResponse = await restClient.RequestCommandAsync(loginUrl, HttpMethod.Post.ToString()).ConfigureAwait(false);

                // If the login response has no CSRFToken property, the run ends with an error and
                // no upload is attempted.
                if (loginResponse["CSRFToken"] is not null)
                {
                    string token = loginResponse["CSRFToken"].Value<string>();
                    var headers = new Dictionary<string, string>
                    {
                        {"X-CSRFTOKEN", token}
                    };

                    // Passes no body, the token header, the settings file path and the name
                    // "config". The upload needs the token obtained above, so it cannot run before
                    // the login.
                    var result = await restClient.RequestCommandAsync(
                        "api/maintenance/upload_restore",
                        HttpMethod.Post.ToString(), default, headers, opts.SettingsFilePath, "config").ConfigureAwait(false);

                    if (IsResultValid(result))
                        await StdWriter.WriteDataToStdOut("OK").ConfigureAwait(false);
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
                // The whole exception text, including its stack trace, goes to stderr.
                await StdWriter.WriteErrorToStdErr($"#ERROR#: Generic error {ex}").ConfigureAwait(false);
                resCode = 1;
            }

            return resCode;
        }

        /// <summary>
        /// Returns true only when cc equals 0. A missing cc gives null, and null == 0 is false, so
        /// {"cc":0} passes while {"cc":1} or {} fails.
        /// </summary>
        private static bool IsResultValid(JToken result)
        {
            return result["cc"]?.Value<int?>() == 0;
        }
    }
}
