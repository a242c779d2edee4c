/*
 * Sends GET, POST, PATCH and DELETE requests to a Redfish service through one HttpClient bound to
 * a base URL and Basic credentials, and returns response bodies parsed as JSON objects. The typed
 * helpers and the public SendRequestAsync each build an HttpRequestMessage and pass it to the
 * private SendRequestAsync. That method logs failed statuses and turns them, and transport errors,
 * into Vallalin exceptions. The client owns its HttpClient, so relative urls resolve against the
 * base address until Dispose is called.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.Exceptions;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Redfish
{
    public class RedfishClient : IRedfishClient, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RedfishClient));
        private readonly HttpClient _httpClient;

        /// <summary>
        /// baseUrl must be an absolute URI, since new Uri throws for a relative one.
        /// </summary>
        public RedfishClient(string baseUrl, string username, string password)
        {
            var credentialCache = new CredentialCache
            {
                {new Uri(baseUrl), "Basic", new NetworkCredential(username, password)}
            };

            // Gzip responses are decompressed and redirects are followed. The credential cache
            // answers Basic challenges for the base URL.
            var httpClient = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip,
                AllowAutoRedirect = true,
                Credentials = credentialCache
            })
            {
                BaseAddress = new Uri(baseUrl)
            };

            _httpClient = httpClient;
            // Also puts a default Authorization header on every request, so the credentials go out
            // without waiting for a 401 challenge.
            SetAuthorization(username, password);
        }

        public async Task<JToken> GetDataAsync(string url, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);

            // throwOnError keeps its default of true here, so any non-success status throws.
            return await SendRequestAsync(request);
        }
        
        public async Task PostDataAsync(string url, string json, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            // The parsed response body is discarded, so only a failure is visible to the caller,
            // as an exception.
            await SendRequestAsync(request);
        }
        
        public async Task PatchDataAsync(string url, string json, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Patch, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            await SendRequestAsync(request);
        }

        /// <summary>
        /// A generic request entry point that accepts only get, post, patch and delete, in any case.
        /// GET and DELETE go without a body; the others require a JSON body. An etag goes into
        /// If-Match; with throwOnError false a non-success status is logged and gives null.
        /// </summary>
        public async Task<JToken> SendRequestAsync(string url, string method, string json, CancellationToken cancellationToken = default,
            bool throwOnError = true, string etag = null)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException($"{nameof(url)} is empty o null");
            }

            if (string.IsNullOrWhiteSpace(method))
            {
                throw new ArgumentException($"{nameof(method)} is empty o null");
            }

            // Compares the lower-cased name against AllowedHttpMethods, so "PATCH" and "Patch"
            // both pass, while "PUT" throws before any request is built.
            if (!AllowedHttpMethods.Contains(method.ToLowerInvariant()))
            {
                throw new ArgumentException($"{nameof(method)} has invalid value");
            }

            var httpMethod = new HttpMethod(method);
            
            var request = new HttpRequestMessage(httpMethod, url);

            if (httpMethod != HttpMethod.Get && httpMethod != HttpMethod.Delete)
            {
                if (string.IsNullOrWhiteSpace(json))
                {
                    throw new ArgumentException($"{nameof(json)} is empty o null");
                }

                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            if (!string.IsNullOrEmpty(etag))
            {
                // TryAddWithoutValidation sends the etag exactly as given, quotes included,
                // instead of parsing it as an entity tag.
                request.Headers.TryAddWithoutValidation("If-Match", etag);
            }

            // throwOnError covers only non-success statuses, so transport errors are still thrown
            // as VallalinException.
            return await SendRequestAsync(request, throwOnError);
        }
        
        /// <summary>
        /// Sends the request and returns the parsed body. A non-success status is logged. A 401
        /// becomes VallalinNotAuthorizedException, other failures become VallalinException, and other
        /// exceptions are wrapped in VallalinException.
        /// </summary>
        private async Task<JToken> SendRequestAsync(HttpRequestMessage request, bool throwOnError = true)
        {
            string result;
            try
            {
                // The body is read before the status check, so a failed response can put it into
                // the log and the exception message.
                var response = await _httpClient.SendAsync(request);
                result = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    var msg = $"Ошибка выполнения запроса. " +
                              $"Статус ответа: {response.StatusCode}." +
                              $"{Environment.NewLine}Тело ответа:{result}";
                    Log.Error(msg);
                    if (!throwOnError)
                    {
                        return null;
                    }

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new VallalinNotAuthorizedException("Не удалось выполнить аутентификацию");
                    }

                    throw new VallalinException(msg);
                }
            }
            catch (Exception ex) when (!(ex is VallalinException) && !(ex is VallalinNotAuthorizedException))
            {
                // The filter lets the two exceptions thrown above pass through unchanged. Anything
                // else, such as a network failure, is logged with its details and rethrown as a
                // VallalinException that carries only the message.
                var msg = "Ошибка обработки запроса: " + ex.Message;
                Log.Error(msg, ex);
                throw new VallalinException(msg);
            }

            // Parsing runs outside the try block, so malformed JSON raises a Newtonsoft exception
            // rather than a VallalinException. The cast expects the body to be a JSON object.
            var json = (JObject)JsonConvert.DeserializeObject(result);

            return json;
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }

        /// <summary>
        /// Encodes "username:password" as ASCII and then Base64. For example, user "a" and password
        /// "b" give "YTpi". Characters outside ASCII become '?'.
        /// </summary>
        private void SetAuthorization(string username, string password)
        {
            var authenticationBytes = Encoding.ASCII.GetBytes($"{username}:{password}");
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(authenticationBytes));
        }

        private static readonly HashSet<string> AllowedHttpMethods = new HashSet<string>
        {
            "get",
            "post",
            "patch",
            "delete"
        };
    }
}
