/*
 * Turns a firmware update command's output into two statuses using the manifest's rules. First a
 * parse status: the single default ResultParseRule gives the starting value, and the first rule
 * whose Contains and NotContains tests both pass overrides it. Then ResultRules are scanned in
 * order, and the first whose conditions match that parse status supplies the update status;
 * otherwise the single default ResultRule does. Any exception is logged and turns both statuses
 * into Fail.
 */
using System;
using System.Linq;
using log4net;
using Vallalin.Common.Enums;
using Vallalin.Common.FirmwareUpdate.Manifest;
using Vallalin.Common.Shell;

namespace Vallalin.Common.FirmwareUpdate
{
    public static class FirmwareUpdateOutputParser
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FirmwareUpdateOutputParser));
        
        public static FirmwareUpdateOutputParsingResult Parse(ShellRunResult shellRunResult, FirmwareUpdateManifest manifest)
        {
            try
            {
                // A null output is replaced by a new result with an empty string and the same exit
                // code, so the Contains calls below do not throw.
                if (shellRunResult.Output == null)
                {
                    shellRunResult = new ShellRunResult(string.Empty, shellRunResult.ExitCode);
                }
                
                // Single throws when there are zero or several defaults, and Enum.Parse throws on
                // an unknown name; the catch then returns Fail for both. Parsing ignores case, so
                // "fail" gives Fail.
                var parseResult = Enum.Parse<FirmwareUpdateStatus>(manifest.ResultParseRules.Single(x => x.DefaultResult).Value, true);
                
                // A rule passes when every Contains string appears in the output and no
                // NotContains string does. The tests are case-sensitive substring checks. For
                // example, Contains ["OK"] with NotContains ["error"] matches "Update OK" but not
                // "OK, error". A rule with both lists empty matches any output, so order in the
                // array matters.
                var forceParseRule = manifest.ResultParseRules.FirstOrDefault(parseRule =>
                    (!parseRule.Contains.Any() || parseRule.Contains.All(x => shellRunResult.Output.Contains(x)))
                    &&
                    (!parseRule.NotContains.Any() || parseRule.NotContains.All(x => !shellRunResult.Output.Contains(x))));
                
                if (forceParseRule != null)
                {
                    parseResult = Enum.Parse<FirmwareUpdateStatus>(forceParseRule.Value, true);
                }
                
                FirmwareUpdateStatus? result = null;
                // For each ResultRule, only the first entry of Rules decides the match. If its
                // ParseResult is non-empty and equals parseResult, the loop breaks with check
                // true. If it differs, the loop breaks with check false. If it is empty, check
                // turns false and no later entry can set it back. A rule with an empty Rules array
                // starts false and never matches.
                foreach (var rule in manifest.ResultRules)
                {
                    var check = rule.Rules.Any();
                    foreach (var r in rule.Rules)
                    {
                        if (!string.IsNullOrEmpty(r.ParseResult))
                        {
                            if (Enum.Parse<FirmwareUpdateStatus>(r.ParseResult, true) != parseResult)
                            {
                                check = false;
                                break;
                            }
                        }
                        else
                        {
                            check = false;
                        }

                        if (check)
                        {
                            break;
                        }
                    }

                    // The first ResultRule that matches wins and stops the scan. For example, a
                    // parse status of Fail and a first entry "fail" select that rule's Value.
                    if (check)
                    {
                        result = Enum.Parse<FirmwareUpdateStatus>(rule.Value, true);
                        break;
                    }
                }
                
                // When no rule matched, the fallback again requires exactly one DefaultResult;
                // zero or several throw and end in the Fail/Fail catch.
                var updateResult = result ?? Enum.Parse<FirmwareUpdateStatus>(manifest.ResultRules.Single(x => x.DefaultResult).Value, true);
                
                return new FirmwareUpdateOutputParsingResult(parseResult, updateResult);
            }
            catch (Exception e)
            {
                // Both statuses become Fail, so callers get a result instead of an exception.
                Log.Error(e);
                return new FirmwareUpdateOutputParsingResult(FirmwareUpdateStatus.Fail, FirmwareUpdateStatus.Fail);
            }
        }
    }
    
    /// <summary>
    /// Holds the pair of statuses produced by Parse: the status read from the output, and the final
    /// update status.
    /// </summary>
    public class FirmwareUpdateOutputParsingResult
    {
        public FirmwareUpdateStatus ParseResult { get; }

        public FirmwareUpdateStatus UpdateResult { get; }

        public FirmwareUpdateOutputParsingResult(FirmwareUpdateStatus parseResult, FirmwareUpdateStatus updateResult)
        {
            ParseResult = parseResult;
            UpdateResult = updateResult;
        }
    }
}
