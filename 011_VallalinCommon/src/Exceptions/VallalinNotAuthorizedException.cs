/*
 * VallalinException subtype that passes only a reason, with no inner exception.
 */
namespace Vallalin.Common.Exceptions
{
    public class VallalinNotAuthorizedException: VallalinException
    {
        public VallalinNotAuthorizedException(string reason): base(reason)
        {
        }
    }
}
