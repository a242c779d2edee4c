/*
 * Client for a device's management interface that sends form-encoded POST requests and receives
 * XML replies. One instance keeps a cookie container that every request it builds shares. Login
 * fills it with the session cookie, and later RequestXtree and Logout calls send that cookie back.
 * RequestXtree posts an xg-request document, as built by MakerXtreePayload, to /xtree, checks the
 * return code and turns the reply nodes into response items. Transport failures surfacing as
 * WebException are rethrown as VallalinNotConnectedException.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;
using Vallalin.Common.Exceptions;
using log4net;

namespace Vallalin.Common.Mellanox
{
    public class MellanoxXmlApiClient
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(MellanoxXmlApiClient));

        /// <summary>
        /// Shared by all requests of this instance. Login counts success as the container being
        /// non-empty and Logout as it being empty, so one instance holds one session.
        /// </summary>
        private readonly CookieContainer _cookies = new();

        private readonly string _hostname;

        private readonly string _protocol;

        /// <summary>
        /// When set, each raw XML reply from RequestXtree is logged at debug level.
        /// </summary>
        private bool _extendedLogging;

        public MellanoxXmlApiClient(string hostname, string protocol, bool extendedLogging = false)
        {
            _protocol = !string.IsNullOrEmpty(protocol) ? protocol : (ConfigurationManager.AppSettings["MelanoxXmlProtocol"] ?? "http");
            _hostname = hostname;
            _extendedLogging = extendedLogging;
        }

        /// <summary>
        /// Posts the URL-encoded credentials to the login page. Success is judged only by whether
        /// any cookie is now held, not by the response body.
        /// </summary>
        public void Login(string login, string password)
        {
            var request = CreateLoginRequest();

            using (Stream data = request.GetRequestStream())
            {
                using (var stream = new StreamWriter(data))
                {
                    stream.Write("f_user_id=" + HttpUtility.UrlEncode(login) + "&" +
                        "f_password=" + HttpUtility.UrlEncode(password));
                }
            }

            // Only the response is inside the try, so a WebException while writing the request
            // body is not wrapped as VallalinNotConnectedException.
            try
            {
                using var response = (HttpWebResponse)request.GetResponse();
                using Stream responseStream = response.GetResponseStream();
                using var reader = new StreamReader(responseStream);
                var result = reader.ReadToEnd();
                // No cookie after the response means the login was refused. The body is logged,
                // and VallalinNotAuthorizedException escapes because the catch handles only
                // WebException.
                if (_cookies.Count == 0)
                {
                    _log.Warn($"Не удалось выполнить аутентификацию при логине для {_hostname}: {result} ");
                    throw new VallalinNotAuthorizedException("Не удалось выполнить аутентификацию при логине");
                }
            }
            catch (WebException ex)
            {
                throw new VallalinNotConnectedException("Ошибка при логине: " + ex.Message);
            }
        }

        /// <summary>
        /// Same exchange as Login, using asynchronous stream and response calls and the same cookie
        /// check and exception mapping.
        /// </summary>
        public async Task LoginAsync(string login, string password)
        {
            var request = CreateLoginRequest();

            // Disposing the writer at the end of this block flushes the form body before the
            // response is requested.
            using (Stream requestStream = await request.GetRequestStreamAsync())
            {
                using var writer = new StreamWriter(requestStream);
                await writer.WriteAsync("f_user_id=" + HttpUtility.UrlEncode(login) + "&" +
                    "f_password=" + HttpUtility.UrlEncode(password));
            }

            try
            {
                using var resp = await request.GetResponseAsync();
                using Stream responseStream = resp.GetResponseStream();
                using var reader = new StreamReader(responseStream);
                var result = await reader.ReadToEndAsync();
                if (_cookies.Count == 0)
                {
                    _log.Warn($"Не удалось выполнить аутентификацию при логине для {_hostname}: {result} ");
                    throw new VallalinNotAuthorizedException("Не удалось выполнить аутентификацию при логине");
                }
            }
            catch (WebException ex)
            {
                throw new VallalinNotConnectedException("Ошибка при логине: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the logout request with the session cookie. A WebException becomes
        /// VallalinNotConnectedException.
        /// </summary>
        public void Logout()
        {
            var request = CreateLogoutRequest();

            try
            {
                using var response = (HttpWebResponse)request.GetResponse();
                using Stream responseStream = response.GetResponseStream();
                using var reader = new StreamReader(responseStream);
                var result = reader.ReadToEnd();

                // A cookie still held after the response counts as a failed logout and throws
                // VallalinNotAuthorizedException, which the catch does not wrap.
                if (_cookies.Count != 0)
                {
                    throw new VallalinNotAuthorizedException("Логаут: не удалось выполнить аутентификацию");
                }
            }
            catch (WebException ex)
            {
                throw new VallalinNotConnectedException("Ошибка при логауте: " + ex.Message);
            }
        }

        /// <summary>
        /// Asynchronous counterpart of Logout, with the same cookie check and exception mapping.
        /// </summary>
        public async Task LogoutAsync()
        {
            var request = CreateLogoutRequest();

            try
            {
                using var resp = await request.GetResponseAsync();
                using Stream responseStream = resp.GetResponseStream();
                using var reader = new StreamReader(responseStream);
                var result = await reader.ReadToEndAsync();
                if (_cookies.Count != 0)
                {
                    throw new VallalinNotAuthorizedException("Логаут: не удалось выполнить аутентификацию");
                }
            }
            catch (WebException ex)
            {
                throw new VallalinNotConnectedException("Ошибка при логауте: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts a ready-made XML payload to /xtree with the session cookies and parses the reply.
        /// Error codes inside the XML surface from ParseXtreeResponse as VallalinException or
        /// VallalinNotAuthorizedException. Only WebException becomes VallalinNotConnectedException.
        /// </summary>
        public MellanoxApiResponseItem[] RequestXtree(string payload)
        {
            var request = CreateDataRequest();

            // The body must be fully written and the stream closed before GetResponse is called;
            // leaving the block does both.
            using (Stream data = request.GetRequestStream())
            {
                using var stream = new StreamWriter(data);
                stream.Write(payload);
            }

            try
            {
                using var response = (HttpWebResponse)request.GetResponse();
                using Stream responseStream = response.GetResponseStream();
                using var reader = new StreamReader(responseStream);
                var result = reader.ReadToEnd();

                if (_extendedLogging)
                {
                    _log.Debug("Xml result for: " + _hostname + ": " + result);
                }

                return ParseXtreeResponse(result);
            }
            catch (WebException ex)
            {
                throw new VallalinNotConnectedException("Ошибка обработки запроса: " + ex.Message);
            }
        }

        /// <summary>
        /// Asynchronous counterpart of RequestXtree, with the same parsing and exception mapping.
        /// </summary>
        public async Task<MellanoxApiResponseItem[]> RequestXtreeAsync(string payload)
        {
            var request = CreateDataRequest();

            using (Stream requestStream = await request.GetRequestStreamAsync())
            {
                using var writer = new StreamWriter(requestStream);
                await writer.WriteAsync(payload);
            }

            try
            {
                using var response = (HttpWebResponse)await request.GetResponseAsync();
                using Stream responseStream = response.GetResponseStream();
                using var reader = new StreamReader(responseStream);
                var result = await reader.ReadToEndAsync();

                if (_extendedLogging)
                {
                    _log.Debug("Xml result for: " + _hostname + ": " + result);
                }

                return ParseXtreeResponse(result);
            }
            catch (WebException ex)
            {
                throw new VallalinNotConnectedException("Ошибка обработки запроса: " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps every item as a node with name, type and value inside one do_rest action request.
        /// Item fields are written into the markup verbatim with no escaping. An empty array gives
        /// an empty nodes element.
        /// </summary>
        public string MakerXtreePayload(MellanoxApiRequestItem[] requestItems)
        {
            var method = "/do_rest";

            var builder = new StringBuilder();
            builder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>");
            builder.Append("<xg-request>");
            builder.Append("<action-request>");
            builder.Append("<action-name>");
            builder.Append(method);
            builder.Append("</action-name>");
            builder.Append("<nodes>");
            foreach (var item in requestItems)
            {
                builder.Append($"<node><name>{item.Name}</name><type>{item.Type}</type><value>{item.Value}</value></node>");
            }

            builder.Append("</nodes>");
            builder.Append("</action-request>");
            builder.Append("</xg-request>");
            return builder.ToString();
        }

        /// <summary>
        /// Builds the payload from the items and sends it through the synchronous string overload.
        /// </summary>
        public MellanoxApiResponseItem[] RequestXtree(MellanoxApiRequestItem[] requestItems)
        {
            return RequestXtree(MakerXtreePayload(requestItems));
        }

        /// <summary>
        /// The status is validated before nodes are read, so a failed action throws rather than
        /// returning an empty array. Malformed XML throws from XElement.Parse. A node missing name,
        /// type or value makes Element return null, and reading .Value then throws
        /// NullReferenceException.
        /// </summary>
        private MellanoxApiResponseItem[] ParseXtreeResponse(string xml)
        {
            var doc = XElement.Parse(xml);
            ValidateXmlResponse(doc);

            var nodeElements = doc.XPathSelectElements("//action-response/nodes/node");
            var result = new List<MellanoxApiResponseItem>();
            foreach (var element in nodeElements)
            {
                result.Add(new MellanoxApiResponseItem
                {
                    Name = element.Element("name").Value,
                    Type = element.Element("type").Value,
                    Value = element.Element("value").Value
                });
            }

            return result.ToArray();
        }

        // HTTP Request preparation

        private HttpWebRequest CreateLoginRequest()
        {
            // Fixed login endpoint on the configured host; the credentials travel in the POST
            // body, not the query string.
            var loginUrl = _protocol + "://" + _hostname + "/admin/launch?script=rh&template=login&action=login";
            _log.Debug("login: POST " + loginUrl);
            // This setting is process-wide through ServicePointManager. It makes a POST send its
            // body at once instead of waiting for an interim 100 Continue response.
            ServicePointManager.Expect100Continue = false;

            var request = (HttpWebRequest)WebRequest.Create(loginUrl);

            // Attaching the shared container lets the server's Set-Cookie headers land in
            // _cookies, where the success checks read them.
            request.CookieContainer = _cookies;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            return request;
        }

        private HttpWebRequest CreateLogoutRequest()
        {
            var url = _protocol + "://" + _hostname + "/admin/launch?script=rh&template=logout&action=logout";
            _log.Debug("logout: POST " + url);
            ServicePointManager.Expect100Continue = false;

            var request = (HttpWebRequest)WebRequest.Create(url);

            request.CookieContainer = _cookies;
            // Although the debug line says POST, this request is a GET with no body, so no content
            // type is set.
            request.Method = "GET";
            return request;
        }

        private HttpWebRequest CreateDataRequest()
        {
            var url = _protocol + "://" + _hostname + "/xtree";
            ServicePointManager.Expect100Continue = false;

            var request = (HttpWebRequest)WebRequest.Create(url);

            request.CookieContainer = _cookies;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            return request;
        }

        /// <summary>
        /// A session failure maps to VallalinNotAuthorizedException so callers can log in again; any
        /// other non-OK code becomes a general VallalinException.
        /// </summary>
        private static void ValidateXmlResponse(XElement doc)
        {
            // An API_OK code returns at once without looking up the message.
            var code = GetCodeFromXmlResponse(doc);
            if (code != (int)MellanoxApiStatusCode.API_OK)
            {
                var msg = GetMessageFromXmlResponse(doc);
                switch (code)
                {
                    case (int)MellanoxApiStatusCode.API_SESSION_FAIL:
                        throw new VallalinNotAuthorizedException(msg);
                    default:
                        throw new VallalinException($"error action response status {code}: '{msg}'");
                }
            }
        }

        private static int GetCodeFromXmlResponse(XElement doc)
        {
            // return-code wins over status-code, taking the first match anywhere in the document.
            // If neither exists, VallalinException is thrown; a non-numeric value throws
            // FormatException from int.Parse.
            var elementToken = doc.XPathSelectElement("//return-code");
            if (elementToken != null)
            {
                return int.Parse(elementToken.Value);
            }
            else
            {
                elementToken = doc.XPathSelectElement("//status-code");
                if (elementToken != null)
                {
                    return int.Parse(elementToken.Value);
                }
                else
                {
                    throw new VallalinException("can not find code in the response");
                }
            }
        }

        private static string GetMessageFromXmlResponse(XElement doc)
        {
            // Looks up return-msg first and then status-msg, returning null when neither exists.
            string result = null;
            var elementToken = doc.XPathSelectElement("//return-msg");
            if (elementToken != null)
            {
                result = elementToken.Value;
            }
            else
            {
                elementToken = doc.XPathSelectElement("//status-msg");
                if (elementToken != null)
                {
                    result = elementToken.Value;
                }
            }

            return result;
        }
    }
}
