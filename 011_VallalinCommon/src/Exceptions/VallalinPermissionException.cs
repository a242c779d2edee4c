/*
 * VallalinException subtype carrying only a reason string, with no inner exception.
 */
namespace Vallalin.Common.Exceptions
{
    public class VallalinPermissionException: VallalinException
    {
        public VallalinPermissionException(string reason): base(reason)
        {
        }
    }
}
