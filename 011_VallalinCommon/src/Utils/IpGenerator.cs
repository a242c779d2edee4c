/*
 * Expands an inclusive IPv4 range into every dotted address string, one nested loop per octet. An
 * inner octet starts at its start value only while all outer octets equal theirs; otherwise it
 * starts at 0. It likewise stops at its end value only while the outer octets equal theirs,
 * otherwise at 255.
 */
namespace Vallalin.Common.Utils;

public static class IpGenerator
{
    public static List<string> GetAgentIpAddresses(string start, string end)
    {
        var ipAddresses = new List<string>();
        
        // int.Parse throws on a non-numeric part, and fewer than four parts makes the index reads
        // throw.
        int[] parsedStart = start.Split(".").Select(int.Parse).ToArray();
        int[] parsedEnd = end.Split(".").Select(int.Parse).ToArray();
        
        for (int i = parsedStart[0]; i <= parsedEnd[0]; i++)
        {
            for (int j = i > parsedStart[0] ? 0 : parsedStart[1]; j <= (i < parsedEnd[0] ? 255 : parsedEnd[1]); j++)
            {
                for (int k = (i <= parsedStart[0] && j <= parsedStart[1]) ? parsedStart[2] : 0; k <= ((i >= parsedEnd[0] && j >= parsedEnd[1]) ? parsedEnd[2] : 255); k++)
                {
                    for (int l = (i <= parsedStart[0] && j <= parsedStart[1] && k <= parsedStart[2]) ? parsedStart[3] : 0; l <= ((i >= parsedEnd[0] && j >= parsedEnd[1] && k >= parsedEnd[2]) ? parsedEnd[3] : 255); l++)
                    {
                        ipAddresses.Add($"{i}.{j}.{k}.{l}");
                    }
                }
            }
        }

        return ipAddresses;
    }
}
