/*
 * Message-only VallalinException subtype that leaves the inner exception null.
 */
namespace Vallalin.Common.Exceptions
{
    public class VallalinNotFoundException: VallalinException
    {
        public VallalinNotFoundException(string message) : base(message)
        {

        }
    }
}
