/*
 * Builds a DynamicParameterModel for a device-model parameter, taking its name, type and units
 * from the linked API variable and the block description from the block, with Code, ModelName and
 * ProfileName left empty.
 */
namespace Vallalin.SharedLogic.Extensions;

using Common.ApiModels.DeviceModelParameter;
using Dal.DB.Entities;

public static class DeviceModelParameterExtensions
{
    public static DynamicParameterModel ToModel(this DeviceModelParameterEntity entity
        , ApiVariableEntity variableEntity, ApiObjectBlockEntity block)
    {
        // StringIndex wins over the numeric Index; description "Temp" with Index 3 gives "Temp 3",
        // and with no index the name keeps a trailing space.
        string index = entity.StringIndex ?? (entity.Index == null ? string.Empty : $"{entity.Index.Value}");
        return new DynamicParameterModel
        {
            Id = entity.Id,
            Code = string.Empty,
            Name = variableEntity.Description + " " + index,
            VariableId = entity.VariableId,
            ModelName = string.Empty,
            ProfileName = string.Empty,
            DataType = variableEntity.Type,
            VariableUnits = variableEntity.Dimension,
            BlockDescription = block.Description
        };
    }
}
