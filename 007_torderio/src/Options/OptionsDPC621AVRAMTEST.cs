/*
 * Declares the "DPC621AVRAMTEST" verb, which takes no command-line options.
 */
using CommandLine;

namespace torderio.Options;

[Verb("DPC621AVRAMTEST")]
public class OptionsDPC621AVRAMTEST
{
}
