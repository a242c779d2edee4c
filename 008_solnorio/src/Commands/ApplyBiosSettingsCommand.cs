/*
 * Posts a BIOS settings document from a local file to a Redfish endpoint and reports the outcome.
 * Run builds a RedfishClient on the given base URL, or on https plus the host, reads the file as
 * text, adjusts the request path and sends a POST with the text as its body. It then writes OK to
 * stdout or an #ERROR# line to stderr, and returns 0 or 1 as the exit code.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using solnorio.Options;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Redfish;
using Vallalin.Common.Utils;

namespace solnorio.Commands
{
    class ApplyBiosSettingsCommand
    {
        public static async Task<int> Run(OptionsApplyBiosSettings opts)
        {
            int resCode = 0;
            try
            {
                // The client is disposed when the try block is left, whether Run returns normally
                // or throws.
                using var client = new RedfishClient(opts.BaseUrl ?? "https://" + opts.Host, opts.Username, opts.Password);

                // The text is not parsed here; it is passed unchanged as the request body.
                string settingsStr = await File.ReadAllTextAsync(opts.SettingsFilePath);
                
                string requestUrl = "redfish/v1/Systems/Self/Bios/SD";

                // The prefix is removed only when a base URL is given and the request path starts
                // with that URL's path, compared case-insensitively.
                if (opts.BaseUrl != null) 
                {
                    var baseUriObj = new Uri(opts.BaseUrl);
                    var basePath = baseUriObj.AbsolutePath;
                    if (requestUrl.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        requestUrl = requestUrl.Substring(basePath.Length);
                    }
                }
                
                var applyResponse = await client.SendRequestAsync(requestUrl, HttpMethod.Post.ToString(), settingsStr).ConfigureAwait(false);

                // Success is signalled by a null response; any returned value is reported as FAIL
                // with exit code 1.
                if (applyResponse is not null)
                {
                    await StdWriter.WriteErrorToStdErr("#ERROR#: FAIL").ConfigureAwait(false);
                    resCode = 1;
                }
                else await StdWriter.WriteDataToStdOut("OK").ConfigureAwait(false);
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
    }
}
