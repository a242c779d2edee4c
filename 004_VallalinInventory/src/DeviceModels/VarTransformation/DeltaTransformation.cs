/*
 * Turns a growing counter into a per-second rate by comparing the current reading with the one
 * cached for the same variable, host and index at the previous call. The reading's time is the
 * local clock, or the value of an optional deltaTimeSource variable collected from the device.
 * Each run stores the raw reading, its time and the computed result back into the cache, so the
 * next call has a baseline. A result that cannot be computed is marked undefined instead of
 * failing.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Common.Profile;
using Vallalin.Common.Utils;
using Vallalin.Inventory.Parsing;
using Newtonsoft.Json.Linq;

namespace Vallalin.Inventory.DeviceModels.VarTransformation
{
    public class DeltaTransformation : ISourceTransform
    {
        private VariableInfo _deltaTimeSourceVariable = null;

        /// <summary>
        /// deltaTimeSource is used only when it is a variable node; any other node type is ignored
        /// and the local clock is used.
        /// </summary>
        public static ISourceTransform Parse(JObject config)
        {
            VariableInfo deltaTimeSourceVariable = null;
            if (config.ContainsKey("deltaTimeSource"))
            {
                var deltaTimeSource = (JObject) config["deltaTimeSource"];
                if (ProfileParser.GetNodeType(deltaTimeSource) == VallalinNodeType.Variable)
                {
                    deltaTimeSourceVariable = ProfileParser.ParseVar(deltaTimeSource);
                }
            }

            return new DeltaTransformation()
            {
                _deltaTimeSourceVariable = deltaTimeSourceVariable
            };
        }

        public async ValueTask<ReceivedData> Transform(ReceivedData orig, TransformContext context)
        {
            long prevValueLong = default;
            double prevValueDouble = default;
            var clone = orig.Clone();
            // With no cache, or when stub mode is Write, the copy is returned unchanged, so the
            // raw value passes through and nothing is cached.
            if (context.VariableCache != null && context.StubMode != Common.Stubs.StubMode.Write)
            {
                var timestamp = DateTime.Now;
                if (_deltaTimeSourceVariable != null && context.ValueCollector != null)
                {
                    // The collected value is parsed with DateTime.Parse under the current culture,
                    // so it must render as a date string that culture accepts.
                    var currentDeltaTimeSource = await context.ValueCollector
                        .CollectValue(_deltaTimeSourceVariable, context.HostInfo).ConfigureAwait(false);
                    timestamp = DateTime.Parse(currentDeltaTimeSource.ToString());
                }
                
                // The cache key is the variable id plus the host id, index, slot and string index.
                // Without a variable id there is no baseline, and nothing is stored below.
                var prevVar = context.VarId.HasValue
                    ? context.VariableCache.Get(context.VarId.Value, context.HostInfo.HostId, context.Index,
                        context.Slot, context.StringIndex)
                    : null;
                // The first reading for a key has no baseline, so it is marked undefined but still
                // cached below.
                if (prevVar != null && prevVar.Value != null)
                {
                    var valueStr = context.Mode == TransformMode.Value
                        ? clone.Value?.ToString()
                        : clone.Status;
                    if (valueStr != null)
                    {
                        var prevValueStr = prevVar.Value.ToString();
                        var timeDiff = timestamp - prevVar.Timestamp;
                        // Two readings at the same instant would divide by zero, so the result
                        // object cached at the previous call is returned instead.
                        if (timeDiff == TimeSpan.Zero)
                        {
                            clone = prevVar.Delta;
                        }
                        else
                        {
                            // The branch follows the type recorded in the cached entry; any type
                            // other than INTEGER or DOUBLE gives undefined.
                            switch (prevVar.Type)
                            {
                                case "INTEGER":
                                    if (long.TryParse(valueStr, out var valueLong) && long.TryParse(prevValueStr, out prevValueLong))
                                    {
                                        // A reading lower than the previous one, such as after a
                                        // counter reset, gives undefined. Example: 1000 and then
                                        // 1600 ten seconds later yields (1600 - 1000) / 10 = 60
                                        // per second.
                                        if (valueLong >= prevValueLong)
                                        {
                                            var result = (long) Math.Round((valueLong - prevValueLong) / timeDiff.TotalSeconds);
                                            if (context.Mode == TransformMode.Value)
                                            {
                                                clone.Value =  result;
                                            }
                                            else
                                            {
                                                clone.Status = result.ToString();
                                            }
                                        }
                                        else
                                        {
                                            clone.IsUndefined = true;
                                        }
                                    }
                                    else
                                    {
                                        clone.IsUndefined = true;
                                    }

                                    break;
                                case "DOUBLE":
                                    // Both numbers are parsed with the invariant culture and may
                                    // contain thousands separators, so "1,234.5" reads as 1234.5.
                                    if (double.TryParse(valueStr,
                                            System.Globalization.NumberStyles.Float |
                                            System.Globalization.NumberStyles.AllowThousands,
                                            System.Globalization.CultureInfo.InvariantCulture, out var valueDouble)
                                        && double.TryParse(prevValueStr,
                                            System.Globalization.NumberStyles.Float |
                                            System.Globalization.NumberStyles.AllowThousands,
                                            System.Globalization.CultureInfo.InvariantCulture, out prevValueDouble))
                                    {
                                        if (valueDouble >= prevValueDouble)
                                        {
                                            // The result is also rounded to a whole number using
                                            // Math.Round's default round-to-even rule, so a rate
                                            // of 0.4 becomes 0 and 2.5 becomes 2.
                                            var result = Math.Round((valueDouble - prevValueDouble) / timeDiff.TotalSeconds);
                                            if (context.Mode == TransformMode.Value)
                                            {
                                                clone.Value =  result;
                                            }
                                            else
                                            {
                                                clone.Status = result.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                            }
                                        }
                                        else
                                        {
                                            clone.IsUndefined = true;
                                        }
                                    }
                                    else
                                    {
                                        clone.IsUndefined = true;
                                    }
                                    break;
                                default:
                                    clone.IsUndefined = true;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        clone.IsUndefined = true;
                    }
                }
                else
                {
                    clone.IsUndefined = true;
                }
                
                // The raw input orig, not the rate, becomes the next baseline. It is stored
                // together with the computed copy that is reused when the time difference is zero,
                // and this runs even when the result is undefined.
                if (context.VarId.HasValue)
                {
                    context.VariableCache.AddOrUpdate(context.VarId.Value, context.VarType, orig, timestamp,
                        clone, context.HostInfo.HostId, context.Index, context.Slot, context.StringIndex);
                }
            }
            
            return clone;
        }
    }
}
