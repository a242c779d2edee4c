/*
 * Verb DPC_621AV takes no options; RunTest accepts this type.
 */
using CommandLine;


namespace torderio.Options
{
    [Verb("DPC_621AV", HelpText = "DichtPierTronic DPC-621AV TEST")]
    public class OptionsDPC621AVHDDTEST
    {
    }
}
