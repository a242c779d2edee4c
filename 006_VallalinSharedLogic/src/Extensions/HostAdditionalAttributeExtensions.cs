/*
 * Maps host additional attributes between the entity and the API model in both directions, copying
 * Id, Name, Value and HostId field by field.
 */
using Vallalin.Common.ApiModels.Host.AdditionalAttribute;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Extensions;

public static class HostAdditionalAttributeExtensions
{
    public static HostAdditionalAttributeModel ToModel(this HostAdditionalAttributeEntity entity)
    {
        return new HostAdditionalAttributeModel
        {
            Id = entity.Id,
            Name = entity.Name,
            Value = entity.Value,
            HostId = entity.HostId
        };
    }

    /// <summary>
    /// Only these four members are set, so any other member of the new entity keeps its default
    /// value.
    /// </summary>
    public static HostAdditionalAttributeEntity ToEntity(this HostAdditionalAttributeModel model)
    {
        return new HostAdditionalAttributeEntity
        {
            Id = model.Id,
            Name = model.Name,
            Value = model.Value,
            HostId = model.HostId
        };
    }
}
