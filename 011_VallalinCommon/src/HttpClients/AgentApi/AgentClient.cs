/*
 * Client for an agent's HTTPS API on port 5115, used to power a host off, run scripts, read and
 * write BIOS settings, and check that the agent answers. Every method goes through the single
 * HttpClient made in the constructor. Failures other than the client's own Vallalin exceptions are
 * logged with the address and rethrown. UpdateBiosSettings turns a 403 into result flags rather
 * than throwing, and CheckConnection reports an unexpected reply as false. BIOS paths take a
 * suffix chosen from BiosSettingsTestModeConfig at call time.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Reflection;
using log4net;
using System.Text;
using Vallalin.Common.ApiModels.Host.BiosSettings;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Types;
using Environment = System.Environment;

namespace Vallalin.Common.HttpClients.AgentApi
{
    /// <summary>
    /// Owns its HttpClient and handler; Dispose releases them, after which no request can be sent.
    /// </summary>
    public class AgentClient: IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Used only in log messages; requests are resolved against BaseAddress.
        /// </summary>
        private readonly string _address;
        private readonly HttpClient _httpClient;

        public AgentClient(string address)
        {
            _address = address;
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
            httpClientHandler.ServerCertificateCustomValidationCallback =
                (sender, cert, chain, sslPolicyErrors) => true;
            
            _httpClient = new HttpClient(httpClientHandler);
            _httpClient.BaseAddress = new Uri("https://"+address+":5115");
        }

        /// <summary>
        /// Succeeds only when the agent answers with a success status and a body equal to OK,
        /// ignoring case; any other answer throws VallalinException.
        /// </summary>
        public async Task PowerOff()
        {
            try
            {
                var response = await _httpClient.GetAsync("shutdown");
                if (!response.IsSuccessStatusCode)
                {
                    throw new VallalinException($"Ошибка при выключении питания на агенте. Код ошибки: {response.StatusCode}");
                }
            
                string responseBody = await response.Content.ReadAsStringAsync();

                // The body is compared without trimming, so "OK" followed by a newline does not
                // match.
                if (!string.Equals(responseBody, "OK", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new VallalinException("Ошибка при выключении питания на агенте. Ответ: " + responseBody);
                }
            }
            catch (Exception e) when (e is not VallalinException)
            {
                // The filter lets VallalinException pass without a log entry; network and other
                // errors are logged at Info and rethrown unchanged by the bare throw.
                Log.Info($"Ошибка при выключении питания на агенте '{_address}'. {Environment.NewLine}{e}");
                throw;
            }
        }

        /// <summary>
        /// Posts the script as plain UTF-8 text, with the shell named in the query string.
        /// </summary>
        public async Task ExecuteScript(string scriptText, ScriptType scriptType)
        {
            var content = new StringContent(scriptText, Encoding.UTF8, "text/plain");
            try
            {
                // The G format writes the enum member's name, not its number.
                var response = await _httpClient.PostAsync($"execute_command?shell={scriptType:G}", content); 
                if (!response.IsSuccessStatusCode)
                {
                    throw new VallalinException($"Ошибка при выполнении команды на агенте. Код ошибки: {response.StatusCode}");
                }
            
                string responseBody = await response.Content.ReadAsStringAsync();

                var executeScriptResponse = JsonConvert.DeserializeObject<ExecuteScriptResponse>(responseBody);
                // A script counts as failed on either a non-empty Error or a non-zero exit code;
                // Output is read but not returned. When only the exit code is non-zero, Error may
                // be null, and the exception then has the default message.
                if (!string.IsNullOrEmpty(executeScriptResponse.Error) || executeScriptResponse.ExitCode != 0)
                {
                    throw new VallalinException(executeScriptResponse.Error);
                }
            }
            catch (Exception e) when (e is not VallalinException)
            {
                Log.Info($"Failed to power off host '{_address}'. {Environment.NewLine}{e}");
                throw;
            }
        }
        
        /// <summary>
        /// Returns the agent's list of BIOS settings; a non-success status throws
        /// VallalinBadRequestException holding the response body.
        /// </summary>
        public async Task<HostBiosSettingsModel[]> GetBiosSettings()
        {
            try
            {
                var response = await _httpClient.GetAsync($"bios_settings{GetPostfix(HttpMethod.Get)}");
                // The body is read before the status check so it can go into both the log entry
                // and the exception.
                string responseBody = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    Log.Info($"Not possible to read bios settings for '{_address}'. {Environment.NewLine} {responseBody}");
                    throw new VallalinBadRequestException(responseBody); 
                }
                
                HostBiosSettingsModel[] result = JsonConvert.DeserializeObject<HostBiosSettingsModel[]>(responseBody);
                return result;
            }
            catch (Exception e) when (e is not VallalinBadRequestException)
            {
                // Everything except the bad-request case, e.g. an HttpRequestException or a JSON
                // error, is logged as a warning and rethrown.
                Log.Warn($"Ошибка при чтение настроек BIOS на агенте '{_address}'. {Environment.NewLine}{e}");
                throw;
            }
        }

        /// <summary>
        /// Sends the update as indented JSON and returns the agent's reply; a 403 is not thrown but
        /// is marked in the result as a missing or wrong password, which IsOk then reports as
        /// failure.
        /// </summary>
        public async Task<HostBiosSettingsUpdateResponseModel> UpdateBiosSettings(HostBiosSettingsUpdateModel hostBiosSettingsUpdateModel)
        {
            try
            {
                string json = JsonConvert.SerializeObject(hostBiosSettingsUpdateModel, Formatting.Indented);
                HttpContent httpContent = new StringContent(json, Encoding.UTF8,  "application/json");
                var response = await _httpClient.PostAsync($"bios_settings{GetPostfix(HttpMethod.Post)}", httpContent);
                // The status is not checked before deserializing, so other error statuses return
                // whatever the body parses to, which is null for an empty body.
                string responseBody = await response.Content.ReadAsStringAsync();
                
                HostBiosSettingsUpdateResponseModel result = JsonConvert.DeserializeObject<HostBiosSettingsUpdateResponseModel>(responseBody);

                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // An empty 403 body deserializes to null, so an empty model is created to
                    // carry the flag.
                    result ??= new HostBiosSettingsUpdateResponseModel();
                    // The flag depends on the request: no password sent means one is required, and
                    // a sent one means it was rejected.
                    if (hostBiosSettingsUpdateModel.Password == null)
                    {
                        result.RequirePassword = true;
                    }
                    else
                    {
                        result.InvalidPassword = true;
                    }
                }
                
                return result;
            }
            catch (Exception e)
            {
                // Unlike the other methods, this catch has no filter, so every error, JSON ones
                // included, is logged and rethrown.
                Log.Warn($"Ошибка при обновлении настроек BIOS на агенте '{_address}'. {Environment.NewLine}{e}");
                throw;
            }
        }

        /// <summary>
        /// Returns true only for a success status with a body of OK in any case; a reachable agent
        /// answering otherwise gives false, while transport errors are logged and rethrown.
        /// </summary>
        public async Task<bool> CheckConnection()
        {
            try
            {
                var response = await _httpClient.GetAsync("check_connection");
                string responseBody = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    Log.Info($"Check connection status code is {response.StatusCode} for '{_address}'. {Environment.NewLine} {responseBody}");
                    return false;
                }

                if (!string.Equals(responseBody, "OK", StringComparison.InvariantCultureIgnoreCase))
                {
                    Log.Info($"Check connection status code is {response.StatusCode} for '{_address}'. {Environment.NewLine} {responseBody}");
                    return false;
                }

                return true;
            }
            catch (Exception e) when (e is not VallalinBadRequestException)
            {
                Log.Warn($"Check connection error for '{_address}'. {Environment.NewLine}{e}");
                throw;
            }
        }

        /// <summary>
        /// Chooses the BIOS path suffix from the test mode read on each call: none when Disabled,
        /// /test in Test mode, and in TestSecure /test_secure for POST but /test for GET; any other
        /// value throws NotSupportedException.
        /// </summary>
        private string GetPostfix(HttpMethod httpMethod)
        {
            switch (BiosSettingsTestModeConfig.Value)
            {
                case BiosSettingsTestMode.Disabled:
                    return string.Empty;
                
                case BiosSettingsTestMode.Test:
                    return "/test";
                
                case BiosSettingsTestMode.TestSecure:
                    return httpMethod == HttpMethod.Post ? "/test_secure" : "/test";
                
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Disposing the HttpClient also disposes the handler passed to its constructor.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }

    /// <summary>
    /// Shape of the execute_command reply; JsonProperty fixes the property names to match the JSON
    /// keys exactly.
    /// </summary>
    public class ExecuteScriptResponse
    {
        [JsonProperty("ExitCode")]
        public int ExitCode { get; set; }

        [JsonProperty("Output")]
        public string Output { get; set; }

        [JsonProperty("Error")]
        public string Error { get; set; }
    }
}
