/*
 * Dispatches the info verb to a model handler chosen by -M, which is lowercased so matching
 * ignores case. Run prints the result and returns exit code 0, while RunApi returns the same text.
 * Both go through ExecuteRun, which passes every branch, including the "?" model list and the
 * unknown-model error, to the caller's Func.
 */
using torderio.Models;
using torderio.Options;

namespace torderio.Info;

public class Info
{
    // ReSharper disable once UnusedMember.Global
    internal static int Run(OptionsINFO options)
    {
        return ExecuteRun(options, res =>
        {
            Console.WriteLine(res);
            return 0;
        });
    }

    // ReSharper disable once UnusedMember.Global
    public static string RunApi(OptionsINFO options)
    {
        return ExecuteRun(options, res => res);
    }

    private static T ExecuteRun<T>(OptionsINFO options, Func<string, T> processResult)
    {
        // Matching is case-insensitive; "RaltevexStorm3450U2" and "depostorm3450u2" both match.
        switch (options.Model.ToLower())
        {
            case "?":
                return processResult("Select model by -M option:\n\tRaltevexStorm3450U2\n");

            case "raltevexstorm3450u2":
            case "depostorm3450u2":
                return RaltevexStorm3450u2.Run(options, processResult);

            default:
                return processResult("{ \"_error\": \"Unknown model : " + options.Model + "\" }");
        }
    }
        
}
