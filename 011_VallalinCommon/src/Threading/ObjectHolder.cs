/*
 * Immutable box for a struct, letting whole values be swapped atomically by reference with
 * Interlocked.Exchange.
 */
namespace Vallalin.Common.Threading;

public class ObjectHolder<T> where T : struct
{
    public T Obj { get; }

    public ObjectHolder(T obj)
    {
        Obj = obj;
    }
}
