using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Types;

namespace Vallalin.Common.Utils;

/// <summary>
/// Asks the Telegram Bot API who the bot with this token is (getMe), through the proxy when one
/// is given. An unreachable server throws SocketException; a refused token TelegramBotException.
/// </summary>
public static class TelegramBotChecker
{
    public static async Task Check(string token, string proxyUrl) => await GetMe(token, proxyUrl).ConfigureAwait(false);

    /// <summary>
    /// Null when the result has no username.
    /// </summary>
    public static async Task<string> GetBotName(string token, string proxyUrl) =>
        (await GetMe(token, proxyUrl).ConfigureAwait(false))["username"]?.Value<string>();

    private static async Task<JToken> GetMe(string token, string proxyUrl)
    {
        // The HttpClient disposes this handler with itself.
        var handler = new HttpClientHandler();
        if (!string.IsNullOrEmpty(proxyUrl))
        {
            handler.Proxy = new WebProxy(proxyUrl);
            handler.UseProxy = true;
        }

        // When the timeout expires, a TaskCanceledException is thrown; neither catch takes it, so
        // the caller gets it unwrapped.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        string text;
        try
        {
            text = await client.GetStringAsync($"{TelegramBotConfig.TelegramApiUrl}/bot{token}/getMe").ConfigureAwait(false);
        }
        catch (HttpRequestException e) when (e.InnerException is SocketException socketException)
        {
            // The SocketException itself is thrown, so a caller can tell an unreachable server
            // from a refused token.
            throw socketException;
        }
        catch (HttpRequestException e)
        {
            // A non-success status, such as the one for a refused token, ends here, because
            // GetStringAsync throws on it.
            throw new TelegramBotException($"Telegram bot check failed: {e.Message}");
        }

        var answer = JObject.Parse(text);
        // Covers a success reply whose "ok" is false or missing.
        if (answer["ok"]?.Value<bool>() != true)
            throw new TelegramBotException($"Telegram bot check failed: {answer["description"]}");
        return answer["result"];
    }
}
