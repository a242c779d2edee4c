/*
 * Declares an exception type with no members beyond those of Exception.
 */
namespace solnorio.Exceptions
{
    public class SolnoRioException : Exception
    {
    }
}
