/*
 * Converts host attributes between the profile definition, the database entity and the API model.
 */
using System;
using System.Collections.Generic;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Inventory.Extensions
{
    public static class HostAttributeExtensions
    {
        /// <summary>
        /// Entities built here are marked as coming from the profile and get the name of
        /// STRING_HOST_ATTRIBUTE as their type. The value is stored as its string form, and null
        /// stays null.
        /// </summary>
        public static HostAttributeEntity ToEntity(this HostAttributeInfo attribute, HostEntity host, object value = null)
        {
            return new HostAttributeEntity
            {
                Host = host,
                Name = attribute.Name,
                Type = Common.Enums.ValueType.STRING_HOST_ATTRIBUTE.ToString("G"),
                FromProfile = true,
                Title = attribute.Title,
                Required = attribute.Required,
                SourceVar = attribute.SourceVar,
                Value = value?.ToString()
            };
        }

        /// <summary>
        /// A null Required on the entity becomes false in the model.
        /// </summary>
        public static HostAttributeModel ToModel(this HostAttributeEntity attribute)
        {
            return new HostAttributeModel
            {
                Id = attribute.Id,
                Title = attribute.Title,
                Value = attribute.Value,
                Name = attribute.Name,
                Required = attribute.Required.GetValueOrDefault(),
                SourceVar = attribute.SourceVar,
            };
        }

        /// <summary>
        /// Id stays at its default because the definition carries none; defaultValue becomes the
        /// model's Value.
        /// </summary>
        public static HostAttributeModel ToModel(this HostAttributeInfo attribute, string defaultValue = null)
        {
            return new HostAttributeModel
            {
                Name = attribute.Name,
                Title = attribute.Title,
                Required = attribute.Required,
                SourceVar = attribute.SourceVar,
                Value = defaultValue
            };
        }
    }
}
