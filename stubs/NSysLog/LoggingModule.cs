// Replacement for NSysLog.LoggingModule (the NSysLog package is not served here). Sends each
// message as one RFC 3164 datagram over UDP to the address given: "<14>" (facility user,
// severity informational), then, with IncludeUtcTimestamp, the UTC time "Mmm dd hh:mm:ss" and
// the host name, then the message, UTF-8 encoded.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NSysLog
{
    public class LoggingModule
    {
        private const int Priority = 1 * 8 + 6;
        private readonly UdpClient _udp = new UdpClient();
        private readonly IPEndPoint _endPoint;

        public LoggingModule(string ipAddress, int port)
        {
            _endPoint = new IPEndPoint(IPAddress.Parse(ipAddress), port);
        }

        public bool IncludeUtcTimestamp { get; set; }

        public void Log(string message)
        {
            var datagram = Format(message);
            _udp.Send(datagram, datagram.Length, _endPoint);
        }

        public Task LogAsync(string message)
        {
            var datagram = Format(message);
            return _udp.SendAsync(datagram, datagram.Length, _endPoint);
        }

        private byte[] Format(string message)
        {
            var header = $"<{Priority}>";
            if (IncludeUtcTimestamp)
            {
                var now = DateTime.UtcNow;
                header += now.ToString("MMM", CultureInfo.InvariantCulture) + " " + now.Day.ToString().PadLeft(2) + " "
                          + now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + Environment.MachineName + " ";
            }

            return Encoding.UTF8.GetBytes(header + message);
        }
    }
}
