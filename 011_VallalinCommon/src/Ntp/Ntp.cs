/*
 * Reads the time from an NTP server with one 48-byte UDP exchange. The server's transmit
 * timestamp, counted from 1900, is turned into .NET ticks. Half the measured round trip is added,
 * and the result is returned in local time. GetNetworkTime hides every failure as null, while
 * GetNetworkTimeForChecking runs it with a timeout and turns both a timeout and a null into
 * exceptions.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Vallalin.Common.Ntp;

public static class Ntp
{
    /// <summary>
    /// Checks that the server answers within the timeout; unlike GetNetworkTime it throws when
    /// there is no answer.
    /// </summary>
    public static async Task<DateTime> GetNetworkTimeForChecking(string ntpServer, int timeoutMs)
    {
        // Task.Run lets the timeout race the request.
        var request = Task.Run(() => GetNetworkTime(ntpServer));
        // If the delay wins, the request is not cancelled and finishes on its own.
        if (await Task.WhenAny(request, Task.Delay(timeoutMs)).ConfigureAwait(false) != request)
            throw new TimeoutException($"NTP server {ntpServer} did not answer in {timeoutMs} ms");
        return await request.ConfigureAwait(false) ?? throw new InvalidOperationException($"NTP server {ntpServer} did not answer");
    }

    public static async Task<DateTime?> GetNetworkTime(string ntpServer = "pool.ntp.org")
    {
        if (ntpServer == null)
        {
            throw new ArgumentNullException(nameof(ntpServer));
        }

        try
        {

            // RFC 2030 : https://datatracker.ietf.org/doc/html/rfc2030#page-9
            var ntpData = new byte[48]; 
            ntpData[0] = 0x1B; // leap indicator: no warning (0), version number (3), client mode (3)


            // Only the first resolved address is used, on port 123, the NTP port.
            IPAddress[] addresses = Dns.GetHostEntry(ntpServer).AddressList;

            var ipEndPoint = new IPEndPoint(addresses[0], 123);

            long pingDuration = Stopwatch.GetTimestamp(); // временная метка перед вызовом

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                await socket.ConnectAsync(ipEndPoint);
                // A reply that takes longer than 5 seconds makes Receive throw, which the catch
                // turns into null.
                socket.ReceiveTimeout = 5000;

                socket.Send(ntpData);
                // The start is taken again here, so the round trip covers only send and receive,
                // not DNS or connect.
                pingDuration = Stopwatch.GetTimestamp();

                socket.Receive(ntpData);
                pingDuration = Stopwatch.GetTimestamp() - pingDuration; // Время задержки запроса-ответа
            }

            // Converts Stopwatch ticks to TimeSpan ticks; for example, 40,000,000 at a frequency
            // of 1,000,000,000 gives 400,000 ticks, or 40 ms.
            var pingTicks = pingDuration * TimeSpan.TicksPerSecond / Stopwatch.Frequency /*частота по умолчанию*/;

            // Bytes 40 to 47 are the big-endian transmit timestamp: 32 bits of seconds, then 32
            // bits of fraction; for example, a fraction of 0x80000000 adds 5,000,000 ticks, half a
            // second.
            long intPart = (long)ntpData[40] << 24 | (long)ntpData[41] << 16 | (long)ntpData[42] << 8 | ntpData[43]; 
            // время в секундах с 1 января 1900 года 
            long fractPart = (long)ntpData[44] << 24 | (long)ntpData[45] << 16 | (long)ntpData[46] << 8 | ntpData[47];
            // 1/2^32 секунд
            var netTicks = intPart * TimeSpan.TicksPerSecond 
                           + (fractPart * TimeSpan.TicksPerSecond >> 32);

            // Half the round trip is added, assuming the reply took as long to come back as the
            // request took to go; a 40 ms round trip adds 20 ms.
            var networkDateTime = new DateTime(1900, 1, 1).Ticks + netTicks + (pingTicks / 2);

            // The value has no set Kind, so ToLocalTime treats it as UTC.
            return new DateTime(networkDateTime).ToLocalTime();
        }
        catch
        {
            // Any failure, including DNS, socket and timeout errors, returns null instead of
            // throwing.
            return null;
        }
    }
}
