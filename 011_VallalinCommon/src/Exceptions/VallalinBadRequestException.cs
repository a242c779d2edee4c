/*
 * Message-only VallalinException that AgentClient throws with the response body when reading BIOS
 * settings fails.
 */
namespace Vallalin.Common.Exceptions
{
    public class VallalinBadRequestException: VallalinException
    {
        public VallalinBadRequestException(string message) : base(message)
        {
        }
    }
}
