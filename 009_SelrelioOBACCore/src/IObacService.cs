/*
 * Service contract whose single member loads and returns an OBAC configuration.
 */
using Selrelio.OBAC.Core.Config;

namespace Selrelio.OBAC.Core
{
    public interface IObacService
    {
        IObacConfiguration LoadConfiguration();
    }
}
