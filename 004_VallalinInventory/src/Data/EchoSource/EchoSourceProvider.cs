/*
 * Returns text taken from the source string itself, without contacting the host. This lets a
 * profile supply a constant value, and the literal (null) stands for a null value.
 */
using System.Threading.Tasks;
using Vallalin.Common.Profile;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;

namespace Vallalin.Inventory.Data.EchoSource
{
    public class EchoSourceProvider : IVallalinSource
    {
        public EchoSourceProvider()
        {
        }

        public Task<ReceivedData> RetrieveDataAsync(string source, string stubSource, HostInfo hostInfo,
            bool ignoreCache, StubMode stubMode, string statusSource = null, bool extendedLogging = false,
            bool throwOneError = false)
        {
            // Replace strips every occurrence of the marker, not only a leading one, so "echo:42"
            // yields "42".
            string value = source.Replace("echo:", "");
            if (value == "(null)")
                value = null;
            var result = new ReceivedData()
            {
                Value = value,
                OriginValue = value
            };

            return Task.FromResult(result);
        }
    }
}
