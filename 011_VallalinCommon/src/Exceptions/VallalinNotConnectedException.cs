/*
 * VallalinException subtype built from a reason alone, without an inner exception.
 */
namespace Vallalin.Common.Exceptions
{
    public class VallalinNotConnectedException: VallalinException
    {
        public VallalinNotConnectedException(string reason): base(reason)
        {
        }
    }
}
