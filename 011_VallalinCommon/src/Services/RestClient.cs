using System.Net;
using System.Net.Http.Headers;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;
using Vallalin.Common.Exceptions;

namespace Vallalin.Common.Services;

/// <summary>
/// JSON requests to a device's REST API at {protocol}://{host}/. Cookies set by the device (a
/// login session) are kept for the next requests, the device's self-signed certificate is
/// accepted, and the user and password go along as basic credentials. 401 gives
/// VallalinNotAuthorizedException, no connection VallalinNotConnectedException, any other error
/// status VallalinException.
/// </summary>
public class RestClient
{
    private static readonly ILog _log = LogManager.GetLogger(typeof(RestClient));
    private readonly HttpClient _httpClient;
    private readonly bool _extendedLogging;

    public RestClient(string host, string protocol, string user, string password, bool extendedLogging)
    {
        var handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        };
        _httpClient = new HttpClient(handler) { BaseAddress = new Uri($"{(string.IsNullOrEmpty(protocol) ? "https" : protocol)}://{host}/") };
        if (!string.IsNullOrEmpty(user))
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        }
        _extendedLogging = extendedLogging;
    }

    /// <summary>
    /// The response as JSON, or null when it is empty.
    /// </summary>
    public JToken RequestCommand(string url, string method) =>
        RequestCommandAsync(url, method).GetAwaiter().GetResult();

    public async Task<JToken> RequestCommandAsync(string url, string method, string body = null,
        Dictionary<string, string> headers = null, string filePath = null, string fileFieldName = null, int? timeoutMs = null)
    {
        var text = await RequestCommandWithStringResultAsync(url, method, body, headers, filePath, fileFieldName, timeoutMs).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
    }

    /// <summary>
    /// Sends the body as JSON, or, when a file is given, the file as multipart form data under
    /// fileFieldName (default "file").
    /// </summary>
    public async Task<string> RequestCommandWithStringResultAsync(string url, string method, string body = null,
        Dictionary<string, string> headers = null, string filePath = null, string fileFieldName = null, int? timeoutMs = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        if (headers != null)
        {
            foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (filePath != null)
        {
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(await File.ReadAllBytesAsync(filePath).ConfigureAwait(false)), fileFieldName ?? "file", Path.GetFileName(filePath));
            request.Content = form;
        }
        else if (body != null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        using var cancellation = new CancellationTokenSource(timeoutMs ?? 100000);
        if (_extendedLogging) _log.Debug($"{method} {_httpClient.BaseAddress}{url}");
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellation.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new VallalinNotConnectedException($"No answer from {_httpClient.BaseAddress} to {method} {url}: {e.Message}");
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (_extendedLogging) _log.Debug($"{method} {url}: {(int)response.StatusCode} {text}");
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new VallalinNotAuthorizedException($"{method} {url}: not authorized");
            if (!response.IsSuccessStatusCode)
                throw new VallalinException($"{method} {url}: {(int)response.StatusCode} {response.ReasonPhrase} {text}");
            return text;
        }
    }
}
