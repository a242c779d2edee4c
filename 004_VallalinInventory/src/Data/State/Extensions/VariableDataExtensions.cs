/*
 * Converts a profile VariableData into a VariableStateInfo, copying descriptive fields and parsing
 * the type and status strings case-insensitively. An empty status becomes Unknown, while an
 * unrecognized type or status string makes Enum.Parse throw.
 */
using System;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.SharedLogic.Converters;

namespace Vallalin.Inventory.Data.State.Extensions;

public static class VariableDataExtensions
{
    public static VariableStateInfo ToVariableStateInfo(this VariableData data)
    {
        var variable = new VariableStateInfo
        {
            Name = data.Var.Name,
            Description = data.Var.Description,
            Type = Enum.Parse<Vallalin.Common.Enums.ValueType>(data.Var.Type, true),
            Units = data.Var.Units,

            Status = string.IsNullOrEmpty(data.Data.Status) ? HostStatus.Unknown : Enum.Parse<HostStatus>(data.Data.Status, true),
            Value = data.Data.Value,
            View = data.Var.View,

            Internal = new VariableStateInfoInternal
            {
                Nature = StringToNatureConverter.Convert(Validation.VallalinDb.Vallalin31DbCompatibilityChecks.GetVariableNature(data.Var)),
                Id = data.Var.Id,
                Scope = data.Var.Scope
            },
        };

        // Tray-ref validity is recorded only for netapp sources that contain the {TRAY_REF}
        // placeholder. The value counts as valid when it is non-null and its text differs from
        // Н/Д; for all other sources IsValidTrayRef stays null.
        if (Parsing.ProtocolParser.Parse(data.Source.Source) == "netapp" && data.Source.Source.Contains("{TRAY_REF}"))
        {
            variable.Internal.IsValidTrayRef = data.Data.Value is not null && data.Data.Value.ToString() != "Н/Д";
        }

        return variable;
    }
}
