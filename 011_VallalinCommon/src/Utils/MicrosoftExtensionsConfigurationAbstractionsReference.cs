/*
 * The constructor only reads ConfigurationPath.KeyDelimiter from the configuration abstractions
 * library into a local.
 */
using Microsoft.Extensions.Configuration;

namespace Vallalin.Common.Utils;

internal class MicrosoftExtensionsConfigurationAbstractionsReference
{
    public MicrosoftExtensionsConfigurationAbstractionsReference()
    {
        string delimiter = ConfigurationPath.KeyDelimiter;
    }
}
