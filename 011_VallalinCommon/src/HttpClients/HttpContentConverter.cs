/*
 * Turns a request object into JSON HttpContent for the discovery client.
 */
using System.Text;
using Newtonsoft.Json;
using System.Net.Http;
using Newtonsoft.Json.Serialization;

namespace Vallalin.Common.HttpClients
{
    internal class HttpContentConverter
    {
        /// <summary>
        /// Serializes with camel-case names and leaves out nulls and default values, so a field
        /// that is 0, false or an empty Guid is not sent at all. The body is UTF-8 with content
        /// type application/json, and dates use the ISO format.
        /// </summary>
        public static HttpContent ConvertToHttpContent<T>(T requestBody)
        {
            var json = JsonConvert.SerializeObject(requestBody, new JsonSerializerSettings
                                                                {
                                                                    NullValueHandling    = NullValueHandling.Ignore,
                                                                    DefaultValueHandling = DefaultValueHandling.Ignore,
                                                                    ContractResolver     = new CamelCasePropertyNamesContractResolver(),
                                                                    DateFormatHandling   = DateFormatHandling.IsoDateFormat
                                                                });
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            return content;
        }
    }
}
