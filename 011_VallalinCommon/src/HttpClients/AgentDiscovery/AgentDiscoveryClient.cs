/*
 * Talks to one agent's discovery endpoint over HTTPS. Search asks the agent to describe itself,
 * and Add asks it to register with a given server. Both send the shared secret from
 * AgentDiscoveryConfig as JSON built by HttpContentConverter. Request failures are caught, not
 * thrown: Search logs them and returns null, while Add maps each kind of failure to an
 * AgentAddStatus in InternalStatus. Both calls reuse the HttpClient made in the constructor, and
 * Dispose releases it.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Vallalin.Common.ApiModels.AgentDiscovery;
using Vallalin.Common.HttpClients.Data.Response;
using Vallalin.Common.Types;
using Environment = System.Environment;
using AgentAddResult = Vallalin.Common.HttpClients.Data.Response.AgentAddResult;
using System.Reflection;
using log4net;

namespace Vallalin.Common.HttpClients.AgentDiscovery
{
    public class AgentDiscoveryClient : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        private readonly HttpClient _httpClient;

        /// <summary>
        /// The port comes from AgentDiscoveryConfig and is read once, when the client is built.
        /// </summary>
        public AgentDiscoveryClient(string address)
        {
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.ServerCertificateCustomValidationCallback = (HttpRequestMessage sender,
                                                                           X509Certificate2 cert,
                                                                           X509Chain chain,
                                                                           SslPolicyErrors sslPolicyErrors) => true;
            _httpClient = new HttpClient(httpClientHandler);

            _httpClient.BaseAddress = new Uri($"https://{address}:{AgentDiscoveryConfig.AgentPort}");
        }
        
        /// <summary>
        /// Returns the agent description on a success status and null in every other case; a
        /// failing status, cancellation, a network error or an unreadable body is logged at Info
        /// instead of thrown.
        /// </summary>
        public async Task<Agent> Search(CancellationToken cancellationToken)
        {
            // The converter omits null fields, so a null Secret is left out of the body entirely.
            HttpContent httpContent = HttpContentConverter.ConvertToHttpContent(new Data.Request.Search()
                                                                                {
                                                                                    Secret = AgentDiscoveryConfig.Secret
                                                                                });
            try
            {
                // The response is disposed when the method returns, whichever path it takes.
                using var response = await _httpClient.PostAsync("search-agent", httpContent, cancellationToken)
                                                      .ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // Reading the body is not given the token, so cancellation affects only the
                    // POST itself.
                    string jsonResponse = await response.Content.ReadAsStringAsync();

                    var agent = JsonConvert.DeserializeObject<Data.Response.Agent>(jsonResponse);
                    return agent;
                }
                
                Log.Info($"search agent IP={_httpClient.BaseAddress} HTTP response has no success status code = {(int)response.StatusCode}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation through the token, and HttpClient's own timeout, both arrive as
                // OperationCanceledException and end with null.
                Log.Info($"$search agent search IP={_httpClient.BaseAddress} is interrupted");
            }
            catch (HttpRequestException e)
            {
                Log.Info($"search agent IP={_httpClient.BaseAddress} failed to respond - HTTP request failed.{Environment.NewLine}{e}");
            }
            catch (Exception e)
            {
                // Any other error, such as malformed JSON, is also caught and gives null.
                Log.Info($"search agent IP={_httpClient.BaseAddress} HTTP response is invalid.{Environment.NewLine}{e}");
            }

            return null;
        }

        /// <summary>
        /// Asks the agent to register with serverAddress and returns its reply; InternalStatus
        /// stays null on success and is set here only when the call fails.
        /// </summary>
        public async Task<AgentAddResult> Add(string serverAddress, CancellationToken cancellationToken)
        {
            HttpContent httpContent = HttpContentConverter.ConvertToHttpContent(new Data.Request.Add()
                                                                                {
                                                                                    Secret = AgentDiscoveryConfig.Secret,
                                                                                    ServerUrl = serverAddress,
                                                                                });
            try
            {
                using var response = await _httpClient.PostAsync("add-to-server", httpContent, cancellationToken)
                                                      .ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    string jsonResponse = await response.Content.ReadAsStringAsync();

                    var agent = JsonConvert.DeserializeObject<AgentAddResult>(jsonResponse);
                    
                    Log.Info($"add agent IP={_httpClient.BaseAddress} HTTP response has no success status code = {(int)response.StatusCode}");
                    return agent;
                }

                // A non-success status gives AgentApiErrorResponse without reading the body.
                return new AgentAddResult()
                       {
                           InternalStatus = AgentAddStatus.AgentApiErrorResponse,
                       };
            }
            catch (OperationCanceledException)
            {
                // Cancellation, a timeout included, maps to Interrupted.
                Log.Info($"add search IP={_httpClient.BaseAddress} is interrupted");
                return new AgentAddResult()
                       {
                           InternalStatus = AgentAddStatus.Interrupted,
                       };
            }
            catch (HttpRequestException e)
            {
                // A network-level failure means the agent API could not be reached, so the result
                // is AgentApiNotAvailable.
                Log.Info($"add agent IP={_httpClient.BaseAddress} failed to respond - HTTP request failed.{Environment.NewLine}{e}");
                return new AgentAddResult()
                       {
                           InternalStatus = AgentAddStatus.AgentApiNotAvailable,
                       };
            }
            catch (Exception e)
            {
                // Any other error, such as a body that is not valid JSON, is treated like an error
                // status.
                Log.Info($"add agent IP={_httpClient.BaseAddress} HTTP response is invalid.{Environment.NewLine}{e}");
                return new AgentAddResult()
                       {
                           InternalStatus = AgentAddStatus.AgentApiErrorResponse,
                       };
            }
        }
        
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
