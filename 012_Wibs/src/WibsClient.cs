/*
 * Fetches one warranty record with an HTTP GET and turns each kind of failure into a Wibs
 * exception type. GetWarrantyAsync checks its arguments and builds the request address plus a copy
 * with the token masked for logging. It then sends the request through the HttpClient,
 * deserializes the body into Warranty and passes the result to EnsureWarrantyIsValid. The
 * HttpClient is shared across calls, and Dispose releases it only when the single-address
 * constructor created it.
 */
using log4net;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Wibs
{
    public class WibsClient : IWibsClient, IDisposable
    {
        /// <summary>
        /// Shared by all calls; the camel-case policy makes JSON names such as warrantyFinishDate
        /// bind to WarrantyFinishDate.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
        };

        private static readonly ILog Log = LogManager.GetLogger(typeof(WibsClient));

        private readonly Uri _wibsAddress;
        private readonly HttpClient _httpClient;
        private readonly bool _disposeHttpClient;

        /// <summary>
        /// Initializes a new <see cref="WibsClient"/> instance
        /// with the specified <paramref name="wibsAddress"/>.
        /// </summary>
        /// <param name="wibsAddress">The service address without query string and fragment.</param>
        public WibsClient(Uri wibsAddress)
            : this(wibsAddress, new HttpClient())
        {
            // This runs after the chained constructor has set the flag to false, so only this
            // constructor marks the client as owned.
            _disposeHttpClient = true;
        }

        /// <summary>
        /// Initializes a new <see cref="WibsClient"/> instance with
        /// the specified <paramref name="wibsAddress"/> and <paramref name="httpClient"/>.
        /// </summary>
        /// <param name="wibsAddress">The service address without query string and fragment.</param>
        /// <param name="httpClient">HTTP client.</param>
        public WibsClient(Uri wibsAddress, HttpClient httpClient)
        {
            _wibsAddress = wibsAddress ?? throw new ArgumentNullException(nameof(wibsAddress));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _disposeHttpClient = false;
        }

        /// <summary>
        /// Gets warranty by device serial number and token.
        /// </summary>
        public async Task<Warranty> GetWarrantyAsync(
            string serialNo, string token,
            CancellationToken cancellationToken = default)
        {
            // Whitespace-only values count as missing, and both checks run before any request is
            // sent.
            if (string.IsNullOrWhiteSpace(serialNo)) throw new ArgumentException("serialNo is null or empty");
            if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("token is null or empty");
            
            // Cancellation seen here escapes as OperationCanceledException, while cancellation
            // inside the try below is wrapped by the last catch as WibsException.
            cancellationToken.ThrowIfCancellationRequested();

            // The query replaces any query on the base address; logUrl is the same address with
            // the token masked, and it is the only form written to logs and exception messages.
            var url = new UriBuilder(_wibsAddress) {Query = $"serial_no={serialNo}&token={token}"}.Uri;
            var logUrl = new UriBuilder(_wibsAddress) {Query = $"serial_no={serialNo}&token=***"}.Uri;

            HttpResponseMessage response = null;
            Warranty warranty;

            try
            {
                response = await _httpClient.GetAsync(url, cancellationToken);
                warranty = await response.Content.ReadFromJsonAsync<Warranty>(SerializerOptions, cancellationToken);
            }
            catch (HttpRequestException e)
            {
                var msg = $"Error occured on get warranty by url '{logUrl.AbsoluteUri}'";
                Log.Error(msg, e);
                
                // Socket-level failures become WibsIoException, and other transport errors become
                // WibsException.
                if (e.InnerException is SocketException)
                    throw new WibsIoException(msg, e);

                throw new WibsException(msg, e);
            }
            catch (JsonException e) when (response != null && response.StatusCode == HttpStatusCode.OK)
            {
                // will throw JsonException when server's response is not valid json

                var msg = await response.Content.ReadAsStringAsync();
                // The raw body becomes both the log and the exception text, so a 200 reply that is
                // not a warranty JSON object surfaces as WibsTokenException.
                Log.Error(msg, e);
                throw new WibsTokenException(msg, e);
            }
            catch (Exception e)
            {
                // Any remaining failure, including JSON errors on non-200 replies and cancellation
                // during the request, is wrapped as WibsException.
                var msg = $"Error occured on get warranty by url '{logUrl.AbsoluteUri}'";
                Log.Error(msg, e);
                throw new WibsException(msg, e);
            }

            // Validation sits outside the try, so its WibsException reaches the caller without
            // being wrapped again by the catch-all.
            EnsureWarrantyIsValid(warranty, logUrl);

            return warranty;
        }

        private void EnsureWarrantyIsValid(Warranty warranty, Uri url)
        {
            // Inactive warranties are returned as they are, whatever their other fields hold.
            if (!warranty.IsWarrantyActive) return;

            // For example, an active record with all four fields unset is rejected, but one with
            // only Manufacturer set is returned.
            var isEmpty =
                warranty.SerialNumber == null &&
                warranty.WarrantyProgramId == 0 &&
                warranty.WarrantyName == null &&
                warranty.Manufacturer == null;

            if (!isEmpty) return;

            var msg = $"Error occured on get warranty by url '{url.AbsoluteUri}'. Received an empty warranty plan.";
            Log.Error(msg);
            throw new WibsException(msg);
        }

        /// <summary>
        /// Releases the HTTP client if it was created by this instance.
        /// </summary>
        public void Dispose()
        {
            // An injected HttpClient is left for its owner to dispose.
            if (_disposeHttpClient)
            {
                _httpClient?.Dispose();
            }
        }
    }
}
