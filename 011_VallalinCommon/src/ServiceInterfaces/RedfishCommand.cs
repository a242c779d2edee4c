/*
 * Holds a Redfish request's method, URL, body, link path and ETag. ToString builds a key from Url
 * and Links.
 */
namespace Vallalin.Common.ServiceInterfaces;

public class RedfishCommand
{
    public string Method { get; set; }
    public string Url { get; set; }
    public string Data { get; set; }
    public string[] Links { get; set; }
    public string Etag { get; set; }

    public override string ToString()
    {
        // Example: Url "/redfish/v1/Systems" with Links ["Members[]", "Id"] gives
        // "/redfish/v1/Systems__Members___.Id". Null or empty Links give just the Url.
        if (Links?.Any() == true)
        {
            var links = string.Join('.', Links).Replace("[]", "___");
            return $"{Url}__{links}";
        }
        else
        {
            return Url;
        }
    }
}
