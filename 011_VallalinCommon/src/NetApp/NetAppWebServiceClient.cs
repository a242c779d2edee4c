/*
 * Wraps a storage-management web service over HTTP(S) with a session kept in a shared cookie
 * container. Login sends the credentials in the query string, and any cookies the reply sets are
 * reused by every later request. Each read comes in a raw form that returns the response body and,
 * for some reads, a Parse form that turns that body into JSON wrappers. This lets async callers
 * fetch first and parse afterwards. All requests go through SendRequest or SendRequestAsync, which
 * turn HTTP failures into not-connected or not-authorized exceptions and mask the password in
 * logged URLs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Vallalin.Common.Exceptions;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.NetApp
{
    /// <summary>
    /// Wraps the parsed JSON of an arbitrary query from ReadAnyInfoAsync.
    /// </summary>
    public class AnyInfo
    {
        public JToken JToken;
    }
    /// <summary>
    /// One event from the events endpoint, mapped from camelCase JSON; the timestamp stays a string
    /// and is not parsed.
    /// </summary>
    public class NetappEventInfo
    {
        [JsonProperty("timestamp")]
        public string TimestampStr;
        [JsonProperty("eventNumber")]
        public string EventNumber;
        [JsonProperty("eventType")]
        public string EventType;
        [JsonProperty("currentStatus")]
        public string CurrentStatus;
    }

    /// <summary>
    /// Keeps one cookie container for its whole lifetime, so Login must run before other calls for
    /// them to share its session.
    /// </summary>
    public class NetAppWebServiceClient
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(NetAppWebServiceClient));

        private readonly string _login;
        private readonly string _password;
        private readonly string _systemId;
        private readonly string _host;
        private readonly int _port;
        private readonly string _protocol;
        /// <summary>
        /// Shared by every request built by this instance; it carries the session cookie set by
        /// Login.
        /// </summary>
        private readonly CookieContainer _cookies = new CookieContainer();

        public NetAppWebServiceClient(string protocol, string hostAndPort, string systemId, string login, string password)
        {
            // Splits on ':' into host and optional port, so "host:9000" gives host "host" and port
            // 9000, while "host" alone keeps the protocol default.
            var arr = hostAndPort.Split(":");
            _host = arr[0];
            // A null protocol means https; any other string is used as given and selects the 8080
            // default.
            _protocol = protocol ?? "https";
            _port = _protocol == "https" ? 8443 : 8080;
            if(arr.Length > 1)
            {
                // int.Parse throws on a non-numeric port such as "host:abc".
                _port = int.Parse(arr[1]);
            }
            _systemId = systemId;
            _login = login;
            _password = password;
            // This is a process-wide setting, so it also affects other HttpWebRequest users in the
            // process.
            ServicePointManager.Expect100Continue = false;
        }

        public void Login()
        {
            // Both values are escaped, and null becomes an empty value, so the URL stays well
            // formed; HidePassword depends on this same escaping to find the password.
            var url = $"{BaseUrl}/devmgr/utils/login?uid={Uri.EscapeDataString(_login ?? "")}&pwd={Uri.EscapeDataString(_password ?? "")}";
            // The response body is discarded; the call matters for the cookies it stores and for
            // the exception it throws when login fails.
            SendRequest(url);
        }

        public Task LoginAsync()
        {
            var url = $"{BaseUrl}/devmgr/utils/login?uid={Uri.EscapeDataString(_login ?? "")}&pwd={Uri.EscapeDataString(_password ?? "")}";
            return SendRequestAsync(url);
        }

        /// <summary>
        /// Throws on a null or empty body, which the message links to a wrong system id; a non-JSON
        /// body makes JToken.Parse throw.
        /// </summary>
        public StorageSystemInfo ParseReadSystemInfo(string resultStr)
        {
            if(string.IsNullOrEmpty(resultStr))
                throw new VallalinException("bad response from web service. is systemid correct?");
            return new StorageSystemInfo
            {
                Json = JToken.Parse(resultStr)
            };
        }

        public string ReadSystemInfoRaw()
        {
            // Gives {BaseUrl}/devmgr/v2/storage-systems/{id}, with the id appended unescaped.
            var url = BaseUrl + "/devmgr/v2/storage-systems/" + _systemId;
            var result = SendRequest(url);
            return result;
        }
        public Task<string> ReadSystemInfoRawAsync()
        {
            var url = BaseUrl + "/devmgr/v2/storage-systems/" + _systemId;
            var result = SendRequestAsync(url);
            return result;
        }

        
        public System.Collections.Generic.List<NetappEventInfo> ParseReadEvents(string resultStr)
        {
            if(string.IsNullOrEmpty(resultStr))
                throw new VallalinException("bad response from web service. is systemid correct?");

            // Expects a top-level JSON array; each element maps by the JsonProperty names on
            // NetappEventInfo.
            var list = JsonConvert.DeserializeObject<System.Collections.Generic.List<NetappEventInfo>>(resultStr);
            return list;
        }
        public string ReadEventsRaw(int lastEvent = 0, int wait = 3)
        {
            // lastKnown and wait are passed to the server as given, and the defaults of 0 and 3
            // apply when the caller omits them.
            var url = $"{BaseUrl}/devmgr/v2/storage-systems/{_systemId}/events?lastKnown={lastEvent}&wait={wait}";
            var result = SendRequest(url);
            return result;
        }
        public Task<string> ReadEventsRawAsync(int lastEvent = 0, int wait = 3)
        {
            var url = $"{BaseUrl}/devmgr/v2/storage-systems/{_systemId}/events?lastKnown={lastEvent}&wait={wait}";
            var result = SendRequestAsync(url);
            return result;
        }

        public Task<string> ReadDrivesInfoRawAsync()
        {
            var url = BaseUrl + "/devmgr/v2/storage-systems/" + _systemId + "/drives";
            var result = SendRequestAsync(url);
            return result;
        }

        public Task<string> ReadAnyInfoAsync(string anyCommand)
        {
            // anyCommand is appended unescaped after the system path, so "drives" produces the
            // same URL as ReadDrivesInfoRawAsync.
            var url = $"{BaseUrl}/devmgr/v2/storage-systems/{_systemId}/{anyCommand}";
            var result = SendRequestAsync(url);
            return result;
        }
        
        public SystemDrivesInfo ParseDrivesInfo(string resultStr)
        {
            if(string.IsNullOrEmpty(resultStr))
                throw new VallalinException("bad response from web service. is systemid correct?");
           
            // JArray.Parse throws if the body is JSON but not an array.
            var list = JArray.Parse(resultStr);
            return new SystemDrivesInfo()
            {
                ListJson = list
            };
        }
        /// <summary>
        /// Unlike the other Parse methods, this one does no empty-body check before parsing.
        /// </summary>
        public AnyInfo ParseAnyInfo(string resultStr)
        {
            return new AnyInfo()
            {
                JToken = JToken.Parse(resultStr)
            };
        }

        /// <summary>
        /// These are synchronous shortcuts that fetch and parse in one call.
        /// </summary>
        public StorageSystemInfo ReadSystemInfo()
        {
            return ParseReadSystemInfo(ReadSystemInfoRaw());
        }
        public System.Collections.Generic.List<NetappEventInfo> ReadEvents(int lastEvent = 0, int wait = 3)
        {
            return ParseReadEvents(ReadEventsRaw(lastEvent, wait));
        }

        private string SendRequest(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            
            // For https, every server certificate is accepted.
            if(_protocol == "https")
                request.ServerCertificateValidationCallback =
                    (sender, cert, chain, sslPolicyErrors) => true;
            
            request.CookieContainer = _cookies;
            string message = null;
            try
            {
                using(var response = (HttpWebResponse) request.GetResponse())
                {
                    // HttpWebRequest normally raises WebException for error statuses, so these
                    // cases handle 404 and 401 only when a response comes back without one.
                    switch(response.StatusCode)
                    {
                        case HttpStatusCode.NotFound:
                            message = "not connected for URL " + HidePassword(url);
                            _log.Debug(message);
                            throw new VallalinNotConnectedException(message);
                        case HttpStatusCode.Unauthorized:
                            message = "not authorized for URL " + HidePassword(url);
                            _log.Debug(message);
                            throw new VallalinNotAuthorizedException(message);
                        default:
                            using(var responseStream = response.GetResponseStream())
                            {
                                using(StreamReader reader = new StreamReader(responseStream))
                                {
                                    string result = reader.ReadToEnd();
                                    return result;
                                }
                            }
                    }
                }
            }
            catch(WebException e)
            {
                // A 401 carried inside the WebException maps to the not-authorized exception;
                // every other WebException, including DNS failures and timeouts, becomes
                // not-connected with the original message attached.
                if((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    message = "not authorized for URL " + HidePassword(url);
                    _log.Debug(message);
                    throw new VallalinNotAuthorizedException(message);
                }
                message = $"Not connected for URL {HidePassword(url)}. {Environment.NewLine} {e.Message}";
                _log.Debug(message);
                throw new VallalinNotConnectedException(message);
            }
        }

        /// <summary>
        /// Mirrors SendRequest step for step, with the response and the body read awaited.
        /// </summary>
        private async Task<string> SendRequestAsync(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            
            if(_protocol == "https")
                request.ServerCertificateValidationCallback =
                    (sender, cert, chain, sslPolicyErrors) => true;
            
            request.CookieContainer = _cookies;
            string message;
            try
            {
                using(var response = (HttpWebResponse) await request.GetResponseAsync())
                {
                    switch(response.StatusCode)
                    {
                        case HttpStatusCode.NotFound:
                            message = "not connected for URL " + HidePassword(url);
                            _log.Debug(message);
                            throw new VallalinNotConnectedException(message);
                        case HttpStatusCode.Unauthorized:
                            message = "not authorized for URL " + HidePassword(url);
                            _log.Debug(message);
                            throw new VallalinNotAuthorizedException(message);
                        default:
                            using(var responseStream = response.GetResponseStream())
                            {
                                using(StreamReader reader = new StreamReader(responseStream))
                                {
                                    string result = await reader.ReadToEndAsync();
                                    return result;
                                }
                            }
                    }
                }
            }
            catch(WebException e)
            {
                if((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    message = "not authorized for URL " + HidePassword(url);
                    _log.Debug(message);
                    throw new VallalinNotAuthorizedException(message);
                }
                message = $"Not connected for URL {HidePassword(url)}. {Environment.NewLine} {e.Message}";
                _log.Debug(message);
                throw new VallalinNotConnectedException(message);
            }
        }

        /// <summary>
        /// Matches the escaped form used in the login URL, so a password "a b" is found as
        /// "pwd=a%20b" and logged as "pwd=***".
        /// </summary>
        private string HidePassword(string url)
        {
            if(string.IsNullOrEmpty(_password))
                return url;
            return url.Replace("pwd=" + Uri.EscapeDataString(_password), "pwd=***");
        }

        private string BaseUrl => $"{_protocol}://{_host}:{_port}";
    }

    /// <summary>
    /// Holds the parsed system-info response.
    /// </summary>
    public class StorageSystemInfo
    {
        public JToken Json;
    }

    /// <summary>
    /// Holds the parsed drives array.
    /// </summary>
    public class SystemDrivesInfo
    {
        public JArray ListJson;
    }
}
