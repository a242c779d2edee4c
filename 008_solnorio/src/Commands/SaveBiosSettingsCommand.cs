/*
 * Reads the current BIOS attributes from a Redfish endpoint and prints them as indented JSON on
 * stdout. Run builds the client from the base URL or from https plus the host, trims the request
 * path against the base URL's path and GETs the Bios resource. Only the Attributes member is kept.
 * Errors go to stderr as #ERROR# lines with exit code 1.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using solnorio.Options;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Redfish;
using Vallalin.Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace solnorio.Commands
{
    class SaveBiosSettingsCommand
    {
        public static async Task<int> Run(OptionsSaveBiosSettings opts)
        {
            int resCode = 0;
            try
            {
                using var client = new RedfishClient(opts.BaseUrl ?? "https://" + opts.Host, opts.Username, opts.Password);

                string requestUrl = "/redfish/v1/Systems/Self/Bios";

                if (opts.BaseUrl != null) 
                {
                    var baseUriObj = new Uri(opts.BaseUrl);
                    var basePath = baseUriObj.AbsolutePath;
                    if (requestUrl.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        requestUrl = requestUrl.Substring(basePath.Length);
                    }
                }

                var response = await client.SendRequestAsync(requestUrl, HttpMethod.Get.ToString(), string.Empty).ConfigureAwait(false);
                // A missing Attributes property yields C# null here. A property that holds JSON
                // null is a JValue, so it passes this check.
                if (response["Attributes"] is not null)
                {
                    JToken attributes = response["Attributes"];
                    // The output object holds Attributes alone; every other member of the Bios
                    // response is dropped.
                    JObject result = new JObject
                    {
                        ["Attributes"] = attributes
                    };
                    await StdWriter.WriteDataToStdOut(result.ToString(Formatting.Indented)).ConfigureAwait(false);
                }
                else
                {
                    await StdWriter.WriteErrorToStdErr("#ERROR#: Attributes not found").ConfigureAwait(false);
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
    }
}
