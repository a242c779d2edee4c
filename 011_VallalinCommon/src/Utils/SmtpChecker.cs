using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Types;

namespace Vallalin.Common.Utils;

/// <summary>
/// Checks that an SMTP server answers with its greeting (220), over TLS when enableSsl is set,
/// within SmtpCheckTimeoutInSeconds.
/// </summary>
public static class SmtpChecker
{
    public static async Task Check(string address, int port, bool enableSsl)
    {
        // One timeout covers connect, TLS handshake and reading the greeting together.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(SmtpConfig.SmtpCheckTimeoutInSeconds));
        using var client = new TcpClient();
        string greeting;
        try
        {
            await client.ConnectAsync(address, port, cancellation.Token).ConfigureAwait(false);
            Stream stream = client.GetStream();
            if (enableSsl)
            {
                var ssl = new SslStream(stream);
                // TargetHost is the address as given, so the server certificate must match that
                // name or IP.
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = address }, cancellation.Token).ConfigureAwait(false);
                stream = ssl;
            }
            using var reader = new StreamReader(stream);
            greeting = await reader.ReadLineAsync(cancellation.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not VallalinException)
        {
            // Timeouts, refused connections and TLS failures all reach the caller as
            // VallalinException, with the cause as inner exception.
            throw new VallalinException($"SMTP server {address}:{port} is not available: {e.Message}", e);
        }

        // Null means the server closed without sending a line. A multi-line greeting ("220-...")
        // also passes.
        if (greeting == null || !greeting.StartsWith("220"))
            throw new VallalinException($"SMTP server {address}:{port} answered '{greeting}'");
    }
}
