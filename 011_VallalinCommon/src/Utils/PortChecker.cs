using System.Net.Sockets;

namespace Vallalin.Common.Utils;

public class PortChecker
{
    public static async Task<bool> IsPortOpenAsync(string ipAddress, int port, int timeoutInSeconds)
    {
        using (TcpClient tcpClient = new TcpClient())
        {
            try
            {
                // On timeout the connect attempt is abandoned. It ends only when tcpClient is
                // disposed.
                var connectionTask = tcpClient.ConnectAsync(ipAddress, port);
                var timeoutTask = Task.Delay(timeoutInSeconds * 1000);

                // Wait for either the connection task or the timeout task to complete
                var completedTask = await Task.WhenAny(connectionTask, timeoutTask);

                if (completedTask == connectionTask)
                {
                    // A refused or failed connection throws here and ends in the catch, returning
                    // false.
                    await connectionTask; // Ensure any exceptions are propagated
                    return true; // Connection succeeded within the timeout, port is open
                }
                else
                {
                    return false; // Timeout occurred, port is not open
                }
            }
            catch (Exception)
            {
                return false; // Connection failed, port is not open
            }
        }
    }
}
