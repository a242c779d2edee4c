/*
 * Declares the "3450a2ramtest" verb, which takes no command-line options.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("3450a2ramtest")]
    public class Options3450A2RAMTEST
    {
    }
}
