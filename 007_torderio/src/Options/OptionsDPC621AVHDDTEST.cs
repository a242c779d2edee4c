/*
 * Declares the "DPC621AVHDDTEST" verb, which takes no command-line options.
 */
using CommandLine;

namespace torderio.Options;

[Verb("DPC621AVHDDTEST")]
public class OptionsDPC621AVHDDTEST
{
}
