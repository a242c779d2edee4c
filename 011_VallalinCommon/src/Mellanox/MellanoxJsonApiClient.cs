/*
 * Drives a network switch's web management interface over HTTP(S) and, for one operation, over
 * SSH. All HTTP requests share one cookie container, so Login or LoginAsync must run first to
 * obtain the session cookie that the JSON command, dump and download requests reuse. An empty
 * container after a response is treated as failed authentication. RequestCommandAsync posts a JSON
 * command, validates the reply in ProcessCommand and retries with growing pauses when the reply is
 * invalid. Dump handling goes create, then find the newest file name in the maintenance page HTML,
 * then download it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Vallalin.Common.Exceptions;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;

namespace Vallalin.Common.Mellanox
{
    public class MellanoxJsonApiClient
    {
        /// <summary>
        /// Shared by all instances; it logs warnings on auth failures and debug traces of URIs,
        /// retries and, when enabled, raw JSON replies.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(MellanoxJsonApiClient));
        private readonly string _hostname;
        /// <summary>
        /// Session state for every request built by the Create*Request helpers; cookies set by the
        /// login response land here and are sent back automatically.
        /// </summary>
        private readonly CookieContainer _cookies = new CookieContainer();
        private bool _extendedLogging;
        private string _protocol;

        public MellanoxJsonApiClient(string hostname, string protocol, bool extendedLogging = false)
        {
            // An empty or null argument falls back to the MelanoxJsonProtocol app setting, then to
            // "http"; only the exact lowercase value "https" turns on the certificate callback in
            // the request builders.
            _protocol = !string.IsNullOrEmpty(protocol) ? protocol : ConfigurationManager.AppSettings["MelanoxJsonProtocol"] ?? "http";
            _hostname = hostname;
            _extendedLogging = extendedLogging;
        }

        public void Login(string login, string password)
        {
            // The request stream is opened outside the try, so a WebException while connecting
            // here propagates as is rather than as VallalinNotConnectedException.
            var httpWebRequest = CreateLoginRequest();

            using (var requestStream = httpWebRequest.GetRequestStream())
                using (var writer = new StreamWriter(requestStream))
                {
                    // Form-encoded body; both values go through UrlEncode so characters such as &
                    // or = in the password cannot break the field layout.
                    writer.Write("f_user_id=" + HttpUtility.UrlEncode(login) + "&f_password=" + HttpUtility.UrlEncode(password));
                }

            try
            {
                using (var resp = (HttpWebResponse)httpWebRequest.GetResponse())
                    using (var responseStream = resp.GetResponseStream())
                        using (var reader = new StreamReader(responseStream))
                        {
                            var result = reader.ReadToEnd();
                            // Success is judged only by whether the server set any cookie; the
                            // body is read just to put it in the warning. The auth exception
                            // thrown here is not a WebException, so it passes through the catch
                            // below unchanged.
                            if (_cookies.Count == 0)
                            {
                                _log.Warn($"Не удалось выполнить аутентификацию при логине для {_hostname}: {result} ");
                                throw new VallalinNotAuthorizedException("Не удалось выполнить аутентификацию при логине");
                            }
                        }
            }
            catch (WebException e)
            {
                throw new VallalinNotConnectedException("Ошибка при логине: " + e.Message);
            }
        }

        /// <summary>
        /// Same flow as Login, using the async stream and response calls; both share the cookie
        /// container, so a later call reuses whichever session was set last.
        /// </summary>
        public async Task LoginAsync(string login, string password)
        {
            var request = CreateLoginRequest();

            using (var requestStream = await request.GetRequestStreamAsync())
                using (var writer = new StreamWriter(requestStream))
                {
                    await writer.WriteAsync("f_user_id=" + HttpUtility.UrlEncode(login) + "&f_password=" + HttpUtility.UrlEncode(password));
                }

            try
            {
                using (var resp = await request.GetResponseAsync())
                    using (var responseStream = resp.GetResponseStream())
                        using (var reader = new StreamReader(responseStream))
                        {
                            var result = await reader.ReadToEndAsync();
                            if (_cookies.Count == 0)
                            {
                                _log.Warn($"Не удалось выполнить аутентификацию при логине для {_hostname}: {result} ");
                                throw new VallalinNotAuthorizedException("Не удалось выполнить аутентификацию при логине");
                            }
                        }
            }
            catch (WebException e)
            {
                throw new VallalinNotConnectedException("Ошибка при логине: " + e.Message);
            }
        }

        /// <summary>
        /// Sends a GET without a body; the check after it expects the server to clear the session
        /// cookies, and cookies still present are reported as an auth failure.
        /// </summary>
        public async Task LogoutAsync()
        {
            var request = CreateLogoutRequest();
            try
            {
                using (var resp = await request.GetResponseAsync())
                    using (var responseStream = resp.GetResponseStream())
                        using (var reader = new StreamReader(responseStream))
                        {
                            var result = await reader.ReadToEndAsync();
                            if (_cookies.Count != 0)
                                throw new VallalinNotAuthorizedException("Логаут: не удалось выполнить аутентификацию");
                        }
            }
            catch (WebException e)
            {
                throw new VallalinNotConnectedException("Ошибка при логауте: " + e.Message);
            }
        }

        public string GenerateSysDumpSsh(string HOST, string USER, string PASSWORD, int PORT = 22)
        {
            // A "host:port" value is cut to the host part, and the PORT argument is used instead
            // of the embedded port; a value with more than one colon is left unchanged.
            var split = HOST.Split(':');
            if (split.Length == 2) { HOST = split[0]; }
            var authMethod = new PasswordAuthenticationMethod(USER, PASSWORD);
            // The keyboard-interactive method is offered alongside plain password auth because
            // some SSH servers only accept the former; the handler answers each prompt containing
            // "Password:" (any case) with the same password.
            var kbdAuthMethod = new KeyboardInteractiveAuthenticationMethod(USER);
            kbdAuthMethod.AuthenticationPrompt +=
                delegate (object sender, Renci.SshNet.Common.AuthenticationPromptEventArgs e)
                {
                    foreach (var prompt in e.Prompts)
                    {
                        if (prompt.Request.IndexOf("Password:", StringComparison.InvariantCultureIgnoreCase) != -1)
                            prompt.Response = PASSWORD;
                    }
                };
            var connectionInfo = new ConnectionInfo(HOST, PORT, USER, authMethod, kbdAuthMethod);

            using (var sshclient = new SshClient(connectionInfo))
            {
                sshclient.KeepAliveInterval = TimeSpan.FromSeconds(30);
                sshclient.HostKeyReceived +=
                    delegate (object sender, Renci.SshNet.Common.HostKeyEventArgs e)
                    {
                        // Every host key the server presents is accepted, so no known-hosts check
                        // happens before Connect.
                        e.CanTrust = true;
                    };
                sshclient.Connect();

                // Runs the CLI in enable mode and asks it to generate a dump; a non-zero exit
                // status is turned into VallalinBadRequestException carrying stderr.
                var command = sshclient.RunCommand("cli \"enable\" \"debug generate dump\"");
                if (command.ExitStatus != 0)
                    throw new VallalinBadRequestException("Can't generate dump " + command.Error);
                // The file name is taken as the last space-separated word of the command output,
                // trimmed of the trailing newline. For example, output "done name.tgz\n" yields
                // "/var/opt/tms/sysdumps/name.tgz".
                var sysdumpName = command.Result.Split(' ').LastOrDefault()?.Trim();
                return "/var/opt/tms/sysdumps/" + sysdumpName;
            }
        }

        public void GenerateSysDump()
        {
            var httpWebRequest = CreateStatusMaintenanceRequest();
            // 600000 ms gives the device ten minutes to build the dump before the synchronous
            // GetResponse gives up.
            httpWebRequest.Timeout = 600000;
            using (var requestStream = httpWebRequest.GetRequestStream())
                using (var writer = new StreamWriter(requestStream))
                {
                    // Posts the maintenance form action that starts dump generation; the reply is
                    // only read to check that the session cookie still exists.
                    writer.Write("action10=generate_sysdump_file");
                }

            try
            {
                using (var resp = (HttpWebResponse)httpWebRequest.GetResponse())
                    using (var responseStream = resp.GetResponseStream())
                        using (var reader = new StreamReader(responseStream))
                        {
                            var result = reader.ReadToEnd();                            
                            if (_cookies.Count == 0)
                            {
                                _log.Warn($"Не удалось создать дамп для {_hostname}: {result} ");
                                throw new VallalinNotAuthorizedException("Не удалось создать дамп");
                            }
                        }
            }
            catch (WebException e)
            {
                throw new VallalinNotConnectedException("Ошибка при создании дампа: " + e.Message);
            }
        }

        public async Task GenerateSysDumpAsync()
        {
            var request = CreateStatusMaintenanceRequest();
            request.Timeout = 600000;
            using (var requestStream = await request.GetRequestStreamAsync())
                using (var writer = new StreamWriter(requestStream))
                {
                    await writer.WriteAsync("action10=generate_sysdump_file");
                }

            try
            {
                using (var resp = await request.GetResponseAsync())
                    using (var responseStream = resp.GetResponseStream())
                        using (var reader = new StreamReader(responseStream))
                        {
                            var result = await reader.ReadToEndAsync();
                            if (_cookies.Count == 0)
                            {
                                _log.Warn($"Не удалось создать дамп для {_hostname}: {result} ");
                                throw new VallalinNotAuthorizedException("Не удалось создать дамп");
                            }
                        }
            }
            catch (WebException e)
            {
                throw new VallalinNotConnectedException("Ошибка при создании дампа: " + e.Message);
            }
        }

        public string GetLastSysDumpFileName()
        {
            // The first pattern captures option values starting with "sysdump" from the dump list;
            // the second captures the first argument of the download button's onclick handler,
            // which holds the directory.
            string sysdump_pattern = "<option\\s*value='(?'file'sysdump[^']+)";
            string path_pattern = "<button +id='download_sysdump_btn'.*?(onclick=\"downloadSysDump\\('(?'path'[^']*)',ge)";
            string rhtml = GetHtmlText();
            RegexOptions options = RegexOptions.None;
            var matchesSD = Regex.Matches(rhtml, sysdump_pattern, options);
            var matchesPath = Regex.Matches(rhtml, path_pattern, options);
            // Only the first match of each pattern is used, so the result depends on the order of
            // options in the page.
            var sysdump = matchesSD.Select(f => f.Groups.Where<Group>(g => g.Name == "file")?.FirstOrDefault()?.Value)?.FirstOrDefault();
            var path = matchesPath.Select(p => p.Groups.Where<Group>(g => g.Name == "path")?.FirstOrDefault()?.Value)?.FirstOrDefault();
            // The page escapes slashes as \x2F inside the script string. For example,
            // "\x2Fvar\x2Fd" becomes "/var/d", giving "/var/d/sysdump1" for an option "sysdump1".
            // With no option, null is returned; with an option but no path, the result starts with
            // "/".
            path = path?.Replace("\\x2F", "/");
            return sysdump != null ? path + "/" + sysdump : null;
        }

        public void DownloadDumpFile(string dumpFileName, string outFileName = null)
        {
            // With no output name, the remote path itself is used as the local path, and
            // FileMode.Create overwrites any existing file there.
            outFileName = string.IsNullOrEmpty(outFileName) ? dumpFileName : outFileName;
            using (var file = new FileStream(outFileName, FileMode.Create, FileAccess.Write))
            {
                DownloadDumpFile(dumpFileName, file);
            }
        }

        /// <summary>
        /// The caller owns the stream; it is written to but not closed, and no cookie check is done
        /// on this reply.
        /// </summary>
        public void DownloadDumpFile(string dumpFileName, Stream stream)
        {
            var dumpFileLocalName = Path.GetFileName(dumpFileName);
            var httpWebRequest = CreateStatusMaintenanceRequest();
            using (var requestStream = httpWebRequest.GetRequestStream())
                using (var writer = new StreamWriter(requestStream))
                {
                    // f_filename carries the base name and f_filepath the full remote path. Only
                    // slashes are percent-encoded. For example, "/var/d/sysdump1" gives
                    // f_filename=sysdump1&f_filepath=%2Fvar%2Fd%2Fsysdump1.
                    var msg = "action10=send_file&f_filename=" + dumpFileLocalName + "&f_filepath=" + dumpFileName;
                    msg = msg.Replace("/", "%2F");
                    writer.Write(msg);
                }

            try
            {
                using (var resp = (HttpWebResponse)httpWebRequest.GetResponse())
                    using (var responseStream = resp.GetResponseStream())
                    {
                        responseStream.CopyTo(stream);
                    }
            }
            catch (WebException e)
            {
                throw new VallalinNotConnectedException("Ошибка при скачивании дампа: " + e.Message);
            }
        }

        /// <summary>
        /// Fetches the status-maintenance page HTML for GetLastSysDumpFileName. An empty cookie
        /// container is reported with the same dump-creation messages as GenerateSysDump.
        /// </summary>
        private string GetHtmlText()
        {
            var httpWebRequest = CreateStatusMaintenanceRequest();

            // The request stream is opened and kept open around the response, and nothing is
            // written to it, so the POST goes out with an empty body.
            using (var requestStream = httpWebRequest.GetRequestStream())
            {
                try
                {
                    using (var resp = (HttpWebResponse)httpWebRequest.GetResponse())
                        using (var responseStream = resp.GetResponseStream())
                            using (var reader = new StreamReader(responseStream))
                            {
                                var result = reader.ReadToEnd();
                                if (_cookies.Count == 0)
                                {
                                    _log.Warn($"Не удалось создать дамп для {_hostname}: {result} ");
                                    throw new VallalinNotAuthorizedException("Не удалось создать дамп");
                                }
                                return result;
                            }
                }
                catch (WebException e)
                {
                    throw new VallalinNotConnectedException("Ошибка при создании дампа: " + e.Message);
                }
            }
        }

        public async Task<JToken> RequestCommandAsync(string payload)
        {
            // With the default of 3 tries, the loop runs while tryCount <= 3, so up to four
            // attempts are made before the final exception.
            int tryCount = 0;
            var maxCount = int.Parse(ConfigurationManager.AppSettings["MelanoxTryCount"] ?? "3");
            do
            {
                try
                {
                    tryCount++;
                    var request = CreateDataRequest();

                    using (var requestStream = await request.GetRequestStreamAsync())
                    using (var writer = new StreamWriter(requestStream))
                    {
                        await writer.WriteAsync(payload);
                    }

                    using (var response = (HttpWebResponse)await request.GetResponseAsync())
                    using (var responseStream = response.GetResponseStream())
                    using (var reader = new StreamReader(responseStream))
                    {
                        var result = await reader.ReadToEndAsync();
                        return ProcessCommand(result, response);
                    }
                }
                catch (WebException e)
                {
                    // Transport and HTTP error statuses (which HttpWebRequest raises as
                    // WebException) are not retried; they end the call at once.
                    throw new VallalinNotConnectedException("Ошибка обработки запроса: " + e.Message);
                }
                catch (InvalidJsonResultException)
                {
                    // The pause grows quadratically with the attempt number: (2n)^2 * 500 ms gives
                    // 2000, 8000, 18000 and 32000 ms for attempts 1 to 4. The last pause still
                    // happens before the loop exits and throws. Thread.Sleep holds the current
                    // thread for the whole pause.
                    int delays = (int)(Math.Pow(tryCount * 2, 2) * 500);
                    Thread.Sleep(delays);
                    _log.Debug($"Пауза между опросами melanox: {delays} ms");
                }
            }
            while (tryCount <= maxCount);
            throw new InvalidJsonResultException("Превышено количество попыток опроса");
        }

        /// <summary>
        /// Turns a raw reply into the parsed object, or throws InvalidJsonResultException, which is
        /// the only failure RequestCommandAsync retries.
        /// </summary>
        private JToken ProcessCommand(string result, HttpWebResponse response)
        {
            if (_extendedLogging)
            {
                _log.Debug($"Json result for: {_hostname}: {result}");
            }

            // Error statuses already arrive as WebException, so this check only catches
            // success-range codes other than 200.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new InvalidJsonResultException($"Invalid result code: {response.StatusCode}");

            // An empty body deserializes to null and fails the check below. A top-level JSON array
            // makes the cast throw InvalidCastException, which is not retried. A reply is accepted
            // only if it has a "results" key, and the whole object is returned, not just that key.
            var jObject = (JObject)JsonConvert.DeserializeObject(result);
            if (jObject?.ContainsKey("results") != true)
            {
                _log.Debug($"Invalid result json: {result}");
                throw new InvalidJsonResultException("Invalid result json");
            }

            return jObject;
        }

        /// <summary>
        /// Maps to JSON keys "username" and "password".
        /// </summary>
        private class JsonLoginContainer
        {
            [JsonProperty("username")]
            public string Username { get; set; }

            [JsonProperty("password")]
            public string Password { get; set; }
        }

        /// <summary>
        /// Wraps a single command in a one-element array and serializes it with Newtonsoft
        /// defaults; the string is meant to be passed to RequestCommandAsync.
        /// </summary>
        public string MakerRequestPayload(string cmd)
        {
            var loginData = new CommandContainer
            {
                Commands = new string[] { cmd }
            };

            return JsonConvert.SerializeObject(loginData);
        }

        private HttpWebRequest CreateLoginRequest()
        {
            // The login form is posted to the launch script's login action; the response sets the
            // cookies every later request relies on.
            var uri = $"{_protocol}://{_hostname}/admin/launch?script=rh&template=login&action=login";
            _log.Debug("login: POST " + uri);

            // This is a process-wide setting, so it also affects other code in the same process.
            // It makes POST bodies go out without waiting for a 100-continue reply.
            ServicePointManager.Expect100Continue = false;
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            if (_protocol == "https")
                httpWebRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(delegate { return true; });
            httpWebRequest.CookieContainer = _cookies;
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            return httpWebRequest;
        }

        private HttpWebRequest CreateLogoutRequest()
        {
            var uri = $"{_protocol}://{_hostname}/admin/launch?script=rh&template=logout&action=logout";
            _log.Debug("logout: POST " + uri);

            ServicePointManager.Expect100Continue = false;
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            if (_protocol == "https")
                httpWebRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(delegate { return true; });
            httpWebRequest.CookieContainer = _cookies;
            httpWebRequest.Method = "GET";
            return httpWebRequest;
        }

        private HttpWebRequest CreateDataRequest()
        {
            // The JSON command endpoint; RequestCommandAsync writes the serialized payload as the
            // body of this POST.
            var uri = $"{_protocol}://{_hostname}/admin/launch?script=json";

            ServicePointManager.Expect100Continue = false;

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            if (_protocol == "https")
                httpWebRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(delegate { return true; });
            httpWebRequest.CookieContainer = _cookies;
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";
            return httpWebRequest;
        }

        /// <summary>
        /// Shared by dump generation, page fetch and download; the action10 form field in the body
        /// selects what the page does.
        /// </summary>
        private HttpWebRequest CreateStatusMaintenanceRequest()
        {
            var uri = $"{_protocol}://{_hostname}/admin/launch?script=rh&template=status-maintenance";

            ServicePointManager.Expect100Continue = false;

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            if (_protocol == "https")
                httpWebRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(delegate { return true; });
            httpWebRequest.CookieContainer = _cookies;
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            return httpWebRequest;
        }
    }
}
