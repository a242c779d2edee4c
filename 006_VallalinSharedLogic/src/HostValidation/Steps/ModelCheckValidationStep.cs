/*
 * Compares values read from the device with the selected model's checking rules and warns on a
 * mismatch. Each rule source is read as a string variable and compared case-insensitively to the
 * rule value. With ConditionType All, the first mismatch or read failure records a warning and
 * stops. With Any, warnings are gathered and reported only if no rule matched. Models with chassis
 * type None are skipped.
 */
using System;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.SharedLogic.HostValidation.Exceptions;
using log4net;

namespace Vallalin.SharedLogic.HostValidation.Steps;

internal class ModelCheckValidationStep : IValidationStep
{
    private readonly IValueCollector _valueCollector;
    private readonly ILog _log = LogManager.GetLogger(typeof(ModelCheckValidationStep));
    
    public ValidationStep Step => ValidationStep.ModelCheck;

    public ModelCheckValidationStep(IValueCollector valueCollector)
    {
        _valueCollector = valueCollector;
    }

    public async Task Validate(HostValidationScope scope)
    {
        if (scope.HostEntity.Model.GetChassisType() != ChassisType.None)
        {
            bool allRulesAreFailed = true;
            HashSet<string> warnings = new();
            foreach (var modelCheckingRule in scope.ProfileInfo.Model.CheckingRules.Rules)
            {
                // Rebuilt for each rule. {currentModel} becomes the value read, or is removed when
                // that value is null.
                var warning = "Обнаружено несоответствие модели. Выбрана модель " + scope.ProfileInfo.Model.Name + ". По указанному сетевому адресу определена модель {currentModel}";

                try
                {
                    var value = await _valueCollector.CollectValue(new VariableInfo
                    {
                        Source = new VariableSource
                        {
                            Source = modelCheckingRule.Source,
                            StubSource = modelCheckingRule.Source,
                            SourceTransformers = Array.Empty<ISourceTransform>(),
                            StatusTransformers = Array.Empty<ISourceTransform>(),
                        },
                        Type = VariableBaseType.String,
                    }, scope.HostInfo, true).ConfigureAwait(false);

                    // A null read matches only a null rule value.
                    if (!string.Equals(value?.ToString(), modelCheckingRule.Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        warning = warning.Replace("{currentModel}", value?.ToString());

                        if (scope.ProfileInfo.Model.CheckingRules.ConditionType == ConditionType.All)
                        {
                            scope.Result.Warnings.Add(warning);
                            scope.IsAnyTransientErrorOrWarning = true;
                            throw new HostValidationWarningException();
                        }

                        if (scope.ProfileInfo.Model.CheckingRules.ConditionType == ConditionType.Any)
                        {
                            warnings.Add(warning);
                        }
                    }
                    else
                    {
                        allRulesAreFailed = false;
                    }

                }
                catch (Exception e) when (e is not HostValidationWarningException && e is not HostValidationErrorException)
                {
                    // The filter lets the warning thrown in the All branch pass through untouched.
                    // Other failures, such as a failed read, are logged and become a generic
                    // cannot-verify warning.
                    _log.Error(e);
                    
                    warning = "Не удалось выполнить проверку соответствия модели. Проверьте соответствие выбранной модели с подключаемым устройством.";

                    if (scope.ProfileInfo.Model.CheckingRules.ConditionType == ConditionType.All)
                    {
                        scope.Result.Warnings.Add(warning);
                        scope.IsAnyTransientErrorOrWarning = true;
                        throw new HostValidationWarningException();
                    }

                    if (scope.ProfileInfo.Model.CheckingRules.ConditionType == ConditionType.Any)
                    {
                        warnings.Add(warning);
                    }
                }
                finally
                {
                    // Runs after every rule whatever the outcome, so no value read for this
                    // hostname stays cached between rules.
                    _valueCollector.ClearCache(scope.HostInfo.Hostname);
                }
            }

            // Example with Any and rules R1 and R2: if R1 mismatches and R2 matches,
            // allRulesAreFailed is false and nothing is reported. If both mismatch, their warnings
            // are added, deduplicated by the HashSet. An empty rule list never warns.
            if ((scope.ProfileInfo.Model.CheckingRules.Rules.Count > 0 && scope.ProfileInfo.Model.CheckingRules.ConditionType == ConditionType.Any) && allRulesAreFailed)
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
