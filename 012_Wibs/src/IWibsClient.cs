/*
 * Abstraction for fetching a Warranty by serial number and token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Wibs
{
    public interface IWibsClient
    {
        Task<Warranty> GetWarrantyAsync(string serialNo, string token, CancellationToken cancellationToken = default);
    }
}
