/*
 * Checks the device against the selected polling profile's checking rules. Rule sources are read
 * as string variables and compared case-insensitively with the expected values. All fails on the
 * first mismatch or read error; Any fails only when no rule matches. Outside auto-detect mode,
 * failures become warnings on scope.Result followed by HostValidationWarningException. In
 * auto-detect mode they raise HostValidationProfileCheckErrorException and record nothing. Models
 * with chassis type None are skipped.
 */
using System;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.SharedLogic.HostValidation.Exceptions;
using log4net;

namespace Vallalin.SharedLogic.HostValidation.Steps;

internal class ProfileCheckValidationStep : IValidationStep
{
    private readonly IValueCollector _valueCollector;
    private readonly ILog _log = LogManager.GetLogger(typeof(ProfileCheckValidationStep));
    
    public ValidationStep Step => ValidationStep.ProfileCheck;

    public ProfileCheckValidationStep(IValueCollector valueCollector)
    {
        _valueCollector = valueCollector;
    }

    public async Task Validate(HostValidationScope scope)
    {
        if (scope.HostEntity.Model.GetChassisType() != ChassisType.None)
        {
            // {currentFw} is filled with the value read, or removed together with its leading
            // space when the read fails.
            var message = "Выбранный профиль опроса  " + scope.ProfileInfo.Name + " не соответствует FW устройства {currentFw}";
            bool allRulesAreFailed = true;
            HashSet<string> warnings = new();
            foreach (var profileCheckingRule in scope.ProfileInfo.CheckingRules.Rules)
            {
                try
                {
                    var value = await _valueCollector.CollectValue(new VariableInfo
                    {
                        Source = new VariableSource
                        {
                            Source = profileCheckingRule.Source,
                            StubSource = profileCheckingRule.Source,
                            SourceTransformers = Array.Empty<ISourceTransform>(),
                            StatusTransformers = Array.Empty<ISourceTransform>(),
                        },
                        Type = VariableBaseType.String,
                    }, scope.HostInfo, true).ConfigureAwait(false);

                    // A null read matches only a null rule value.
                    if (!string.Equals(value?.ToString(), profileCheckingRule.Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        message = message.Replace("{currentFw}", value?.ToString());

                        if (scope.ProfileInfo.CheckingRules.ConditionType == ConditionType.All)
                        {
                            // Under auto-detect a mismatch is an error rather than a warning, and
                            // nothing is added to Result.
                            if (scope.AutoDetectProfile)
                            {
                                throw new HostValidationProfileCheckErrorException();
                            }
                            else
                            {
                                scope.Result.Warnings.Add(message);
                                scope.IsAnyTransientErrorOrWarning = true;
                                throw new HostValidationWarningException();
                            }
                        }

                        // Under auto-detect no warnings are gathered, because the final check
                        // throws an error instead.
                        if (scope.ProfileInfo.CheckingRules.ConditionType == ConditionType.Any && !scope.AutoDetectProfile)
                        {
                            warnings.Add(message);
                        }
                    }
                    else
                    {
                        allRulesAreFailed = false;
                    }
                }
                catch (Exception e) when (e is not HostValidationWarningException && e is not HostValidationErrorException)
                {
                    // The filter lets the warning and profile-check exceptions thrown above
                    // propagate, since the latter derives from HostValidationErrorException. Other
                    // failures are logged and handled like a mismatch.
                    _log.Error(e);
                    
                    message = message.Replace(" {currentFw}", string.Empty);

                    if (scope.ProfileInfo.CheckingRules.ConditionType == ConditionType.All)
                    {
                        if (scope.AutoDetectProfile)
                        {
                            throw new HostValidationProfileCheckErrorException();
                        }
                        else
                        {
                            scope.Result.Warnings.Add(message);
                            scope.IsAnyTransientErrorOrWarning = true;
                            throw new HostValidationWarningException();
                        }
                    }

                    if (scope.ProfileInfo.CheckingRules.ConditionType == ConditionType.Any && !scope.AutoDetectProfile)
                    {
                        warnings.Add(message);
                    }
                }
                finally
                {
                    // Runs after each rule whatever the outcome, so no value read for this
                    // hostname stays cached.
                    _valueCollector.ClearCache(scope.HostInfo.Hostname);
                }
            }

            // Example with Any, rules R1 and R2, and no auto-detect: R1's read fails and R2
            // mismatches, so both messages are added. If either had matched, nothing is reported.
            // An empty rule list never fails.
            if ((scope.ProfileInfo.CheckingRules.Rules.Count > 0 && scope.ProfileInfo.CheckingRules.ConditionType == ConditionType.Any) && allRulesAreFailed)
            {
                if (scope.AutoDetectProfile)
                {
                    throw new HostValidationProfileCheckErrorException();
                }
                else
                {
                    foreach (var warning in warnings)
                    {
                        scope.Result.Warnings.Add(warning);
                    }
                    
                    scope.IsAnyTransientErrorOrWarning = true;
                    throw new HostValidationWarningException();
                }
            }
        }
    }
}
