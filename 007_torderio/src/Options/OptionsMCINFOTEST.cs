/*
 * Declares the "mcinfotest" verb, which takes no command-line options.
 */
using CommandLine;

namespace torderio.Options;

[Verb("mcinfotest")]
public class OptionsMCINFOTEST
{
}
