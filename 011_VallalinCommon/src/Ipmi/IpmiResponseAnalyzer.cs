/*
 * Treats a response as an error if it reports a failed RMCP+ session or contains "Invalid". A null
 * response is never an error.
 */
namespace Vallalin.Common.Ipmi
{
    public static class IpmiResponseAnalyzer
    {
        public static bool IsError(string response)
        {
            return response != null
                   && (response.Contains("Error: Unable to establish IPMI v2 / RMCP+ session")
                       || response.Contains("Invalid"));
        }
    }
}
