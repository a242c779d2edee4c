/*
 * Supplies a machine identifier string through a single Get call.
 */
namespace Vallalin.Common.Types;

public interface IMachineIdProvider
{
    string Get();
}
