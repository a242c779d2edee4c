/*
 * Declares the "DPC621AVCPUTEST" verb, which takes no command-line options.
 */
using CommandLine;

namespace torderio.Options;

[Verb("DPC621AVCPUTEST")]
public class OptionsDPC621AVCPUTEST
{
}
