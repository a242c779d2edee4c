/*
 * Turns received data into new received data within a transform context, possibly asynchronously.
 */
using System.Threading.Tasks;

namespace Vallalin.Common.Profile;

public interface ISourceTransform
{
    ValueTask<ReceivedData> Transform( ReceivedData orig, TransformContext context );
}
