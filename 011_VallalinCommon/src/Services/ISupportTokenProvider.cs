/*
 * Supplies a support token string through a single Get call.
 */
namespace Vallalin.Common.Services;

public interface ISupportTokenProvider
{
    string Get();
}
