/*
 * Fetches monitoring data, BIOS settings, power and script commands, and connection status from
 * the agent running on a monitored host. Each call that contacts the agent first resolves its
 * address from the stored agent settings, using either the host name or the IP address. Metrics
 * are then fetched over HTTPS directly, and the other calls go through an AgentClient created for
 * that call and disposed afterwards. When the configured stub mode is AgentHostStubs and the
 * caller does not pass ignoreStubMode, the processes, all-data and connection checks are answered
 * from local JSON files or a constant instead of the host. The BIOS, power-off and script calls
 * have no stub path and always contact the agent.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Host;
using System;
using System.IO;
using System.Threading.Tasks;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Services.Config;
using Vallalin.Common.HttpClients.AgentApi;
using System.Net.Http;
using Vallalin.Dal.DB.Entities;
using log4net;
using Newtonsoft.Json;
using Vallalin.Common.ApiModels.Host.BiosSettings;
using Vallalin.Common.Enums;

namespace Vallalin.SharedLogic.Services
{
    public class AgentService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AgentService));

        private readonly ConfigService _configService;
        private readonly AgentSettingsService _agentSettingsService;

        public AgentService(ConfigService configService, AgentSettingsService agentSettingsService)
        {
            _configService = configService;
            _agentSettingsService = agentSettingsService;
        }

        /// <summary>
        /// Process list comes from processes.json in stub mode unless ignoreStubMode is true;
        /// otherwise it comes from the agent's metrics endpoint.
        /// </summary>
        public async Task<HostProcesses> GetProcesses(HostEntity host, bool ignoreStubMode = false)
        {
            Log.Debug($"received data for host {host.Id}. ignoreStubMode = {ignoreStubMode} ");
            if (_configService.StubProps.Mode == Common.Stubs.StubMode.AgentHostStubs && !ignoreStubMode)
            {
                return await GetStubProcesses();
            }

            return await GetProcessesFromHost(host);
        }

        public async Task<HostAllDataModel> GetAllDataFromHost(HostEntity host, bool ignoreStubMode = false)
        {
            Log.Debug($"received data for host {host.Id}. ignoreStubMode = {ignoreStubMode} ");
            if (_configService.StubProps.Mode == Common.Stubs.StubMode.AgentHostStubs && !ignoreStubMode)
            {
                return await GetStubAllData();
            }

            // This resolves to the private single-argument overload, not to this method. C#
            // prefers the candidate whose parameters are all matched by arguments over one that
            // must fill in the optional ignoreStubMode, so there is no recursion here.
            return await GetAllDataFromHost(host);
        }

        public async Task<HostBiosSettingsModel[]> GetBiosSettings(HostEntity host)
        {
            var agentSource = await GetAgentSource(host).ConfigureAwait(false);
            // A new client is built per call and disposed whether the call returns or throws.
            using (var agentClient = new AgentClient(agentSource))
            {
                var result = await agentClient.GetBiosSettings().ConfigureAwait(false);
                return result;
            }
        }


        public async Task<HostBiosSettingsUpdateResponseModel> UpdateBiosSettings(HostEntity host, HostBiosSettingsUpdateModel hostBiosSettingsUpdateModel)
        {
            var agentSource = await GetAgentSource(host).ConfigureAwait(false);
            using (var agentClient = new AgentClient(agentSource))
            {
                var result = await agentClient.UpdateBiosSettings(hostBiosSettingsUpdateModel).ConfigureAwait(false);
                return result;
            }
        }

        public async Task PowerOff(HostEntity host)
        {
            var agentSource = await GetAgentSource(host).ConfigureAwait(false);
            using (var agentClient = new AgentClient(agentSource))
            {
                await agentClient.PowerOff().ConfigureAwait(false);
            }
        }

        public async Task ExecuteScript(HostEntity host, string scriptText, ScriptType scriptType)
        {
            var agentSource = await GetAgentSource(host).ConfigureAwait(false);
            using (var agentClient = new AgentClient(agentSource))
            {
                await agentClient.ExecuteScript(scriptText, scriptType).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// In stub mode this returns true without resolving the agent address, so the agent
        /// settings are never read.
        /// </summary>
        public async Task<bool> CheckConnection(HostEntity host, bool ignoreStubMode = false)
        {
            if (_configService.StubProps.Mode == Common.Stubs.StubMode.AgentHostStubs && !ignoreStubMode)
            {
                return await GetStubCheckConnection();
            }
            var agentSource = await GetAgentSource(host).ConfigureAwait(false);

            using (var agentClient = new AgentClient(agentSource))
            {
                var res = await agentClient.CheckConnection().ConfigureAwait(false);
                Log.Debug($"Check connection result for {agentSource}: {res}");
                return res;
            }
        }

        /// <summary>
        /// The path is resolved against the process's current working directory. A missing file
        /// makes File.OpenText throw FileNotFoundException.
        /// </summary>
        private async Task<HostProcesses> GetStubProcesses()
        {
            string json;
            using (StreamReader file = File.OpenText("processes.json"))
            {
                json = await file.ReadToEndAsync();
            }

            var hostProcesses = JsonConvert.DeserializeObject<HostProcesses>(json);
            return hostProcesses;
        }



        private async Task<HostAllDataModel> GetStubAllData()
        {
            string json;
            using (StreamReader file = File.OpenText("alldata.json"))
            {
                json = await file.ReadToEndAsync();
            }

            var data = JsonConvert.DeserializeObject<HostAllDataModel>(json);
            return data;
        }

        /// <summary>
        /// Address resolution happens outside the try block, so a failure while reading agent
        /// settings propagates unwrapped.
        /// </summary>
        private async Task<HostAllDataModel> GetAllDataFromHost(HostEntity host)
        {
            var agentSource = await GetAgentSource(host).ConfigureAwait(false);
            var url = $"https://{agentSource}:5115/get_metrics?type=all";

            try
            {
                var handler = GetHttpClientHandler();
                using (var client = new HttpClient(handler))
                {
                    // Exceeding 30 seconds makes HttpClient throw a TaskCanceledException rather
                    // than an HttpRequestException, so a timeout reaches the general catch and
                    // becomes an ApplicationException.
                    client.Timeout = TimeSpan.FromSeconds(30);
                    var response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {

                        var json = await response.Content.ReadAsStringAsync();

                        try
                        {
                            var data = JsonConvert.DeserializeObject<HostAllDataModel>(json);
                            // A body of literal null deserializes to null. The
                            // ApplicationException thrown here is not caught by the JsonException
                            // handler; it goes to the outer filtered catch, which wraps it again
                            // with the outer message prefix.
                            if (data == null)
                                throw new ApplicationException("Невозможно получить данные мониторинга от агента");
                            return data;
                        }
                        catch (JsonException ex)
                        {
                            throw new InvalidJsonResultException(
                                "Некорректный формат ответа данных от агента: " + agentSource + "; Ошибка - " +
                                ex.Message);
                        }
                    }
                    // Non-success statuses end here, and the filter on the last catch lets this
                    // exception pass through unchanged.
                    throw new VallalinNotConnectedException($"Невозможно подключиться к агенту. Код ошибки: {response.StatusCode}");
                }
            }
            catch (HttpRequestException)
            {
                // Transport failures are all reported with the fixed code 503, whatever their
                // actual cause.
                throw new VallalinNotConnectedException($"Невозможно подключиться к агенту. Код ошибки: 503");
            }
            catch (Exception ex) when (!(ex is VallalinNotConnectedException) && !(ex is InvalidJsonResultException))
            {
                // Everything not excluded by the filter is wrapped, such as timeouts or the
                // null-data error. The two domain exceptions are excluded so they reach the caller
                // unchanged.
                throw new ApplicationException("Невозможно получить данные от агента: " + ex.Message);
            }
        }

        private async Task<HostProcesses> GetProcessesFromHost(HostEntity host)
        {
            var agentSource = await GetAgentSource(host).ConfigureAwait(false);
            var url = $"https://{agentSource}:5115/get_metrics?type=processes";

            try
            {
                var handler = GetHttpClientHandler();
                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    var response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {

                        var json = await response.Content.ReadAsStringAsync();

                        try
                        {
                            // Unlike the all-data path, there is no null check here, so a body of
                            // null is returned to the caller as null instead of throwing.
                            var hostProcesses = JsonConvert.DeserializeObject<HostProcesses>(json);
                            return hostProcesses;
                        }
                        catch (JsonException ex)
                        {
                            throw new InvalidJsonResultException(
                                "Некорректный формат ответа данных от агента: " + agentSource + "; Ошибка - " +
                                ex.Message);
                        }
                    }
                    throw new VallalinNotConnectedException($"Невозможно подключиться к агенту. Код ошибки: {response.StatusCode}");
                }
            }
            catch (HttpRequestException)
            {
                throw new VallalinNotConnectedException($"Невозможно подключиться к агенту. Код ошибки: 503");
            }
            catch (Exception ex) when (!(ex is VallalinNotConnectedException) && !(ex is InvalidJsonResultException))
            {
                throw new ApplicationException("Невозможно получить данные от агента: " + ex.Message);
            }
        }

        /// <summary>
        /// A fresh handler is created per request and is disposed together with the HttpClient that
        /// owns it. Manual means no client certificate is picked automatically, and none is added
        /// here.
        /// </summary>
        private HttpClientHandler GetHttpClientHandler()
        {
            return new HttpClientHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual
            };
        }

        /// <summary>
        /// Settings are read on every call. CauseAgentByName, which defaults to true when nothing
        /// is stored, selects host.Name; otherwise host.IpAddress is used.
        /// </summary>
        private async Task<string> GetAgentSource(HostEntity host)
        {
            var settings = await _agentSettingsService.GetSettings().ConfigureAwait(false);
            return settings.CauseAgentByName ? host.Name : host.IpAddress;
        }

        private async Task<bool> GetStubCheckConnection()
        {
            return true;
        }
    }
}
