/*
 * HTTP client for a JSON API. It logs in with a JSON POST to /api/auth and then sends GET requests
 * to /api/{command}, returning the parsed body as a JToken. The blocking and async paths mirror
 * each other. Every command first authenticates again, which refreshes the session cookies in the
 * one CookieContainer shared by all requests of this instance, and then sends the GET with those
 * cookies. Failures surface as VallalinNotAuthorizedException or VallalinNotConnectedException.
 */
using System.Net;
using Vallalin.Common.Exceptions;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Services;

public class RaidixClient
{
    private static readonly ILog _log = LogManager.GetLogger(typeof(RaidixClient));
    private readonly string _hostname;
    private readonly string _login;
    private readonly string _password;
    /// <summary>
    /// Shared session store: authentication responses put their cookies here, and every data
    /// request attaches this same container.
    /// </summary>
    private readonly CookieContainer _cookies = new CookieContainer();
    private bool _extendedLogging;
    private string _protocol;

    public RaidixClient(string hostname, string login, string password, bool extendedLogging = false)
    {
        _protocol = "http";
        _hostname = hostname;
        _login = login;
        _password = password;
        _extendedLogging = extendedLogging;
    }

    private string GetAuthRequestBody()
    {
        // Produces {"login":…,"password":…,"language":"en"}. The password travels in the request
        // body, while only the login is written to the log.
        var authRequestBody = JsonConvert.SerializeObject(new { login = _login, password = _password, language = "en" });
        return authRequestBody;
    }

    private void Authenticate()
    {
        // Blocking login. Every failure is converted into one of the two Vallalin exceptions.
        var req = (HttpWebRequest)WebRequest.Create(_protocol + "://" + _hostname + "/api/auth");
        req.Accept = "application/json";
        req.Method = "POST";
        req.ContentType = "application/json";
        req.CookieContainer = _cookies;
        var postData = GetAuthRequestBody();
        var byteArray = System.Text.Encoding.UTF8.GetBytes(postData);
        _log.Debug("RaidixClient Authenticate: Авторизация... " + _protocol + "://" + _hostname + "/api/auth");
        _log.Debug("RaidixClient AuthRequestBody login: " + _login);
        try
        {
            using (var dataStream = req.GetRequestStream())
            {
                dataStream.Write(byteArray, 0, byteArray.Length);
            }

            using (var response = (HttpWebResponse)req.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Debug("RaidixClient Authenticate: Авторизация успешна.");
                    // After a 200, the response cookies are added to the shared container so that
                    // requests built by CreateDataRequest carry them. The loop that follows only
                    // logs cookie names and expiry times.
                    _cookies.GetCookies(new Uri(_protocol + "://" + _hostname)).Clear();
                    _cookies.Add(response.Cookies);
                    foreach (Cookie cookie in _cookies.GetCookies(new Uri(_protocol + "://" + _hostname)))
                    {
                        _log.Debug($"Cookie: {cookie.Name}; Expires: {cookie.Expires}");
                    }
                }
                else
                {
                    throw new VallalinNotAuthorizedException("Ошибка авторизации");
                }
            }
        }
        catch (Exception e)
        {
            // Every exception from the try arrives here, including the
            // VallalinNotAuthorizedException thrown for a non-200 status. Only a WebException
            // whose response is a 401 becomes VallalinNotAuthorizedException; everything else
            // becomes VallalinNotConnectedException with the original message appended.
            if ((e as WebException)?.Response is HttpWebResponse { StatusCode: HttpStatusCode.Unauthorized })
                throw new VallalinNotAuthorizedException("Ошибка авторизации");
            throw new VallalinNotConnectedException("Ошибка обработки авторизации: " + e.Message);
        }
    }

    /// <summary>
    /// Async twin of Authenticate with the same request and cookie handling; unlike Authenticate,
    /// it is public.
    /// </summary>
    public async Task AuthenticateAsync()
    {
        var request = (HttpWebRequest)WebRequest.Create(_protocol + "://" + _hostname + "/api/auth");
        request.Accept = "application/json";
        request.Method = "POST";
        request.ContentType = "application/json";
        request.CookieContainer = _cookies;
        var postData = GetAuthRequestBody();
        var byteArray = System.Text.Encoding.UTF8.GetBytes(postData);
        _log.Debug("RaidixClient AuthenticateAsync: Авторизация... " + _protocol + "://" + _hostname + "/api/auth");
        _log.Debug("RaidixClient AuthRequestBody login: " + _login);
        try
        {
            using (var dataStream = await request.GetRequestStreamAsync())
            {
                await dataStream.WriteAsync(byteArray, 0, byteArray.Length);
            }

            using (var response = (HttpWebResponse)await request.GetResponseAsync())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Debug("RaidixClient AuthenticateAsync: Авторизация успешна.");
                    _cookies.GetCookies(new Uri(_protocol + "://" + _hostname)).Clear();
                    _cookies.Add(response.Cookies);
                    foreach (Cookie cookie in _cookies.GetCookies(new Uri(_protocol + "://" + _hostname)))
                    {
                        _log.Debug($"Cookie: {cookie.Name}; Expires: {cookie.Expires}");
                    }
                }
                else
                {
                    throw new VallalinNotAuthorizedException("Ошибка авторизации");
                }
            }
        }
        catch (WebException ex)
        {
            // Only WebException is caught here. The VallalinNotAuthorizedException from a non-200
            // status, and any other exception type, propagate unchanged, which differs from the
            // blocking Authenticate.
            if ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                throw new VallalinNotAuthorizedException("Ошибка авторизации");
            throw new VallalinNotConnectedException("Ошибка обработки авторизации: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs one GET command. It logs in, builds the request, and on a 200 reads the whole body as
    /// text and hands it to ProcessCommand. retry allows one re-login and repeat on a 401; the
    /// recursive call passes false, so it cannot loop.
    /// </summary>
    private JToken requestCommandInternal(string command, bool retry = true)
    {
        _log.Debug("RaidixClient requestCommandInternal выполнение команды " + command);

        // This call sits outside the try, so a login failure propagates as the exception
        // Authenticate threw and is not wrapped below.
        Authenticate();
        var req = CreateDataRequest(command);
        try
        {
            using (var response = (HttpWebResponse)req.GetResponse())
            {
                _log.Debug($"RaidixClient requestCommandInternal статус сервера команда {command}: {response.StatusCode}");
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var responseStream = response.GetResponseStream())
                    using (var reader = new StreamReader(responseStream))
                    {
                        var result = reader.ReadToEnd();
                        return ProcessCommand(result, response);
                    }
                }
                // The & here is the non-short-circuit AND on two bools, which gives the same
                // result as && because both operands are plain values.
                if (response.StatusCode == HttpStatusCode.Unauthorized & retry)
                {
                    _log.Debug("RaidixClient requestCommandInternal: Авторизация истекла, выполняем повторную авторизацию.");
                    Authenticate();
                    return requestCommandInternal(command, false);
                }
                throw new VallalinNotConnectedException($"Ошибка при запросе: {response.StatusCode}");
            }
        }
        catch (Exception e)
        {
            // Everything from the try ends up here, including ProcessCommand errors, the status
            // exception above and failures of the retried call. Each is wrapped in a new
            // VallalinNotConnectedException, so a retried failure gets the prefix twice.
            throw new VallalinNotConnectedException("Ошибка обработки запроса: " + e.Message);
        }
    }

    /// <summary>
    /// Blocking entry point; it runs with one retry allowed.
    /// </summary>
    public JToken RequestCommand(string command)
    {
        var allData = requestCommandInternal(command);
        return allData;
    }

    /// <summary>
    /// Async twin of requestCommandInternal with the same flow: authenticate, then GET, with one
    /// retry on a 401 and the same error wrapping. RequestCommandAsync calls it with the default
    /// retry.
    /// </summary>
    public async Task<JToken> requestCommandInternalAsync(string command, bool retry = true)
    {
        _log.Debug("RaidixClient requestCommandInternalAsync выполнение команды " + command);

        // As in the blocking path, login failures escape unwrapped because this call comes before
        // the try.
        await AuthenticateAsync();
        var request = CreateDataRequest(command);
        try
        {
            using (var response = (HttpWebResponse)await request.GetResponseAsync())
            {
                _log.Debug($"RaidixClient requestCommandInternalAsync статус сервера команда {command}: {response.StatusCode}");
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var responseStream = response.GetResponseStream())
                    using (var reader = new StreamReader(responseStream))
                    {
                        var result = await reader.ReadToEndAsync();
                        return ProcessCommand(result, response);
                    }
                }
                if (response.StatusCode == HttpStatusCode.Unauthorized & retry)
                {
                    _log.Debug("RaidixClient requestCommandInternalAsync: Авторизация истекла, выполняем повторную авторизацию.");
                    await AuthenticateAsync();
                    return await requestCommandInternalAsync(command, false);
                }
                throw new VallalinNotConnectedException($"Ошибка при запросе: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            throw new VallalinNotConnectedException("Ошибка обработки запроса: " + ex.Message);
        }
    }

    public async Task<JToken> RequestCommandAsync(string command)
    {
        var allData = await requestCommandInternalAsync(command);
        return allData;
    }

    /// <summary>
    /// Callers reach this only with 200 responses, so the status check repeats theirs. The body
    /// must be a JSON object: a top-level array fails the cast, and an object with an "error" key
    /// is rejected. Callers wrap either failure in VallalinNotConnectedException.
    /// </summary>
    private JToken ProcessCommand(string result, HttpWebResponse response)
    {
        if (response.StatusCode != HttpStatusCode.OK)
            throw new ApplicationException($"Invalid result code: {response.StatusCode}");
        var data = (JObject)JsonConvert.DeserializeObject(result);
        if (data?.ContainsKey("error") == true) throw new ApplicationException("Invalid result json");
        return data;
    }

    private HttpWebRequest CreateDataRequest(string command)
    {
        var url = $"{_protocol}://{_hostname}/api/{command}";
        _log.Debug("RaidixClient CreateDataRequest 15: " + url);
        // ServicePointManager.Expect100Continue is a process-wide static setting, not a
        // per-request one, so changing it here also affects other HttpWebRequest users in the
        // process.
        ServicePointManager.Expect100Continue = false;
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Accept = "application/json";
        req.Method = "GET";
        req.CookieContainer = _cookies;
        foreach (Cookie cookie in _cookies.GetCookies(new Uri(_protocol + "://" + _hostname)))
        {
            _log.Debug("Отправка куки: " + cookie.Name);
        }
        return req;
    }
}
