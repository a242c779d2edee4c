/*
 * Sends authenticated GET requests to a storage REST API and returns the bodies as Json.NET
 * objects. Every request carries a preset Basic authorization header. RequestCommandAsync adds a
 * fan-out mode: a command ending in '*' fetches a list, then fetches each record's self link and
 * attaches that result to the record. Failures come back as not-authorized, not-connected, or
 * ApplicationException for a non-OK status or an error payload.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Vallalin.Common.Exceptions;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.NetAppFas
{
    public class NetAppFasApiClient
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(NetAppFasApiClient));
        private readonly string _hostname;
        private bool _extendedLogging;
        private string _protocol;
        private readonly string _authHeader;

        public NetAppFasApiClient(string hostname, string protocol, string userName, string passwd, bool extendedLogging = false)
        {
            // Uses the argument if it is not empty, otherwise the NetAppFasProtocol app setting,
            // otherwise "http".
            _protocol = !string.IsNullOrEmpty(protocol) ? protocol : System.Configuration.ConfigurationManager.AppSettings["NetAppFasProtocol"] ?? "http";
            _hostname = hostname;
            _authHeader = CreateAutorizationHeader(userName, passwd);
            _extendedLogging = extendedLogging;
        }
        
        private string CreateAutorizationHeader(string userName, string passwd)
        {
            // Encodes "user:pass" as ISO-8859-1 bytes in Base64, so "u" and "p" give "Basic dTpw".
            var encodedHeader = Encoding.GetEncoding("ISO-8859-1").GetBytes(userName + ":" + passwd);
            return "Basic " + Convert.ToBase64String(encodedHeader);
        }

        /// <summary>
        /// Exceptions thrown by ProcessCommand are not WebExceptions, so they pass through this
        /// catch unchanged.
        /// </summary>
        public async Task<JToken> requestCommandInternalAsync(string command)
        {
            var request = CreateDataRequest(command);
            try
            {
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new VallalinNotAuthorizedException($"Не удалось выполнить аутентификацию {request.RequestUri}");
                    }

                    using (var responseStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            var result = await reader.ReadToEndAsync();
                            return ProcessCommand(result, response);
                        }
                    }
                }
            }
            catch (WebException e)
            {
                if ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                    throw new VallalinNotAuthorizedException($"Не удалось выполнить аутентификацию {request.RequestUri}");
                throw new VallalinNotConnectedException("Ошибка обработки запроса: " + e.Message);
            }
            
        }

        public async Task<JToken> RequestCommandAsync(string command)
        {
            // TrimEnd removes every trailing '*', so "api/volumes*" is fetched as "api/volumes" in
            // fan-out mode.
            var multiRecords = command.EndsWith('*');
            if(multiRecords)
                command = command.TrimEnd('*');
            var allData = await requestCommandInternalAsync(command);
            if (!multiRecords)
                return allData;
            // Each record's self link is fetched one at a time and stored under "DOZORDATA" in
            // that same record, which changes allData in place.
            foreach (var item in allData["records"])
            {
                string selfCommand = item["_links"]["self"]["href"].ToString();
                var requestedData = await requestCommandInternalAsync(selfCommand);
                item["DOZORDATA"] = requestedData;
            }

            return allData;
        }

        private JToken ProcessCommand(string result, HttpWebResponse response)
        {
            if (_extendedLogging)
            {
                _log.Debug($"Json result for: {_hostname}: {result}");
            }

            if (response.StatusCode != HttpStatusCode.OK)
                throw new ApplicationException($"Invalid result code: {response.StatusCode}");
            // The cast requires a top-level JSON object; an empty body deserializes to null and is
            // returned as null.
            JObject json = (JObject)JsonConvert.DeserializeObject(result);
            // A well-formed reply with an "error" key is still treated as a failure.
            if (json != null && json.ContainsKey("error"))
                throw new ApplicationException("Invalid result json");
            return json;
        }

        private HttpWebRequest CreateDataRequest(string command)
        {
            // command is used as a path after the host, with no port or escaping added.
            string requestUrl = $"{_protocol}://{_hostname}/{command}";
            ServicePointManager.Expect100Continue = false;
            var request = (HttpWebRequest)WebRequest.Create(requestUrl);
            if (_protocol == "https")
                request.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => true;
            // The header is sent on every request up front rather than after a server challenge.
            request.Headers.Add(HttpRequestHeader.Authorization, _authHeader);
            request.Method = "GET";
            return request;
        }
    }
}
