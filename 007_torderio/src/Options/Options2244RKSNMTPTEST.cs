/*
 * Declares the "2244rksnmptest" verb, which takes no command-line options.
 */
using CommandLine;

namespace torderio.Options
{
    [Verb("2244rksnmptest")]
    public class Options2244RKSNMTPTEST
    {
    }
}
