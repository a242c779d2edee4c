/*
 * Reads data from the device to confirm it can be polled. It runs the E-Series storage initializer
 * and checks power status. It then collects every host attribute that names a source variable and
 * merges the values into scope.HostInfo.Attributes. Finally it probes each protocol not yet used
 * with one variable from the "general" block. Known connection, authorization and
 * storage-initialization failures, and any other exception, become messages passed to
 * scope.HandleError. The collector cache for the hostname is cleared on every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Profile;
using Vallalin.Inventory.Data;
using Vallalin.Inventory.Parsing;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.HostValidation.Exceptions;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Polling.Power;
using log4net;

namespace Vallalin.SharedLogic.HostValidation.Steps;

internal class DataCollectValidationStep : IValidationStep
{
    private readonly DeviceModelDataCollector _deviceModelDataCollector;
    private readonly StorageESeriesInitializer _storageESeriesInitializer;
    private readonly ILog _log = LogManager.GetLogger(typeof(DataCollectValidationStep));
    
    public ValidationStep Step => ValidationStep.DataCollect;

    public DataCollectValidationStep(DeviceModelDataCollector deviceModelDataCollector, StorageESeriesInitializer storageESeriesInitializer)
    {
        _deviceModelDataCollector = deviceModelDataCollector;
        _storageESeriesInitializer = storageESeriesInitializer;
    }

    public async Task Validate(HostValidationScope scope)
    {
        // Set only when the powered-off warning is added. It is checked after the finally block,
        // so the cache is cleared before the warning exception leaves.
        bool warningDetected = false;
        try
        {
            await _storageESeriesInitializer.Initialize(scope).ConfigureAwait(false);
            
            var collectedData = new List<VariableData>();

            // When data is returned it is kept in collectedData, so its variable is passed to the
            // general-block probes below.
            var (isEnabled, error, data) = await PowerStatusChecker.Check(
                scope.HostInfo,
                scope.ProfileInfo,
                null,
                _deviceModelDataCollector).ConfigureAwait(false);

            if (data is not null)
            {
                collectedData.Add(data);
                if (!isEnabled)
                {
                    var warning = "Внимание! Устройство выключено.";
                    // In auto-detect mode the warning is added, and the step ends with a warning,
                    // only if Result does not already hold that text. Without auto-detect it is
                    // added every time the device is off.
                    if (scope.AutoDetectProfile && !scope.Result.Warnings.Contains(warning))
                    {
                        scope.Result.Warnings.Add(warning);
                        scope.IsAnyTransientErrorOrWarning = true;
                        warningDetected = true;
                    }
                    else if(!scope.AutoDetectProfile)
                    {
                        scope.Result.Warnings.Add(warning);
                        scope.IsAnyTransientErrorOrWarning = true;
                        warningDetected = true;
                    }
                }
            }

            // Each protocol is removed once a variable over it has been collected, so whatever
            // remains has not been exercised yet.
            var protocolsToBeChecked = scope.ProfileInfo.GetProtocols().ToHashSet();
            
            await ValidateAttributes(scope, collectedData, protocolsToBeChecked);

            // Example: protocols {ipmi, redfish}, with attributes collected only over ipmi. The
            // loop collects the first general-block variable that parses as redfish, then breaks
            // once the set is empty. A protocol with no general-block variable stays unprobed.
            if (protocolsToBeChecked.Any())
            {
                var generalBlock = scope.ProfileInfo.AllBlocks.FirstOrDefault(x => string.Equals(x.Name, "general", StringComparison.InvariantCultureIgnoreCase));
                if (generalBlock != null)
                {
                    foreach (var variable in generalBlock.Vars)
                    {
                        if (protocolsToBeChecked.Any())
                        {
                            string protocol = ProtocolParser.Parse(variable.Source.Source);
                            if (protocolsToBeChecked.Contains(protocol))
                            {
                                // The value is discarded; the call only has to succeed, and a
                                // failure here is reported by the catch blocks below.
                                var ignoredData = await _deviceModelDataCollector.CollectVariable(
                                        variable,
                                        scope.HostInfo,
                                        null,
                                        null,
                                        collectedData.Select(x => x.Var).ToList(),
                                        true,
                                        false);

                                protocolsToBeChecked.Remove(protocol);
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }
        catch (VallalinNotConnectedException)
        {
            var error = $"Ошибка {HostStatus.Error}. Невозможно сохранить информацию об устройстве.";

            scope.HandleError(error);
        }
        catch (VallalinNotAuthorizedException)
        {
            var error = "Ошибка подключения к устройству. Выполните проверку введенных данных.";

            scope.HandleError(error);
        }
        catch (StorageAutoInitValidationException e)
        {
            scope.HandleError(e.Message);
        }
        catch (Exception e)
        {
            // Also catches the HostValidationErrorException from ValidateAttributes, after it has
            // added its own error to Result. It catches lookup failures for a SourceVar that names
            // a missing block or variable as well.
            _log.Error(e);
            
            var error = $"Ошибка {HostStatus.CannotCollectData}. Невозможно сохранить информацию об устройстве.";

            scope.HandleError(error);
        }
        finally
        {
            // Runs on every path, so no values collected for this hostname stay cached after the
            // step.
            _deviceModelDataCollector.ClearCacheForHost(scope.HostInfo.Hostname);
        }

        if (warningDetected)
        {
            throw new HostValidationWarningException();
        }
    }

    /// <summary>
    /// Builds one (attribute, value) entry per profile host attribute, then merges the entries into
    /// scope.HostInfo.Attributes. Each collected variable is appended to collectedData, and its
    /// protocol is removed from protocolsToBeChecked.
    /// </summary>
    private async Task ValidateAttributes(HostValidationScope scope, List<VariableData> collectedData, HashSet<string> protocolsToBeChecked)
    {
        // Replaced on each call, so entries from an earlier run do not accumulate.
        scope.AttributesWithCollectedValues = new List<Tuple<HostAttributeInfo, object>>();
        
        foreach (var hostAttribute in scope.ProfileInfo.HostAttributes)
        {
            if (!string.IsNullOrEmpty(hostAttribute.SourceVar))
            {
                // SourceVar has the form block/var; for example "system/serial" gives block
                // "system" and variable "serial". The lookups are exact and throw
                // KeyNotFoundException outside the try below. ToDictionary also throws on
                // duplicate names.
                var blockAndVarName = hostAttribute.SourceVar.Split("/");
                
                var allBlocks = scope.ProfileInfo.AllBlocks.ToDictionary(x => x.Name);
                var block = allBlocks[blockAndVarName[0]];
                var vars = block.Vars.ToDictionary(x => x.Name);
                var variable = vars[blockAndVarName[1]];
                
                VariableData data;

                try
                {
                    string protocol = ProtocolParser.Parse(variable.Source.Source);
                    
                    data = await _deviceModelDataCollector.CollectVariable(
                            variable,
                            scope.HostInfo,
                            null,
                            null,
                            null,
                            true,
                            false)
                        .ConfigureAwait(false);

                    collectedData.Add(data);

                    protocolsToBeChecked.Remove(protocol);
                }
                catch (Exception)
                {
                    // Any collection failure is reported against the attribute title and ends
                    // validation with an error.
                    scope.Result.Errors.Add("Не удалось получить значение атрибута '" + hostAttribute.Title + "'");
                    scope.IsAnyTransientErrorOrWarning = true;
                    throw new HostValidationErrorException();
                }

                // A required attribute whose value comes back null fails the same way as a
                // collection error. An optional one keeps the null.
                if (hostAttribute.Required && data?.Data?.Value == null)
                {
                    scope.Result.Errors.Add("Не удалось получить значение атрибута '" + hostAttribute.Title + "'");
                    scope.IsAnyTransientErrorOrWarning = true;
                    throw new HostValidationErrorException();
                }

                scope.AttributesWithCollectedValues.Add(new Tuple<HostAttributeInfo, object>(hostAttribute, data?.Data?.Value));
            }
            else
            {
                // Attributes without a source variable take the profile's default value.
                scope.AttributesWithCollectedValues.Add(new Tuple<HostAttributeInfo, object>(hostAttribute, hostAttribute.DefaultValue));
            }
        }
        
        // Names match case-insensitively. A missing attribute is added with the value as a string,
        // or null. An existing attribute is replaced only when its value is null and a value was
        // collected, so non-null existing values are kept.
        foreach (var attributeWithCollectedValue in scope.AttributesWithCollectedValues)
        {
            var attr = scope.HostInfo.Attributes.FirstOrDefault(x => string.Equals(x.Name, attributeWithCollectedValue.Item1.Name, StringComparison.InvariantCultureIgnoreCase));
            if (attr == null)
            {
                scope.HostInfo.Attributes.Add(new(attributeWithCollectedValue.Item1.Name, attributeWithCollectedValue.Item2?.ToString()));
            }
            else if (attr.Value == null && attributeWithCollectedValue.Item2 != null)
            {
                scope.HostInfo.Attributes.Remove(attr);
                scope.HostInfo.Attributes.Add(new(attributeWithCollectedValue.Item1.Name, attributeWithCollectedValue.Item2.ToString()));
            }
        }
    }
}
