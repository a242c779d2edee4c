/*
 * Maps a stored group type to its API model by copying its id, name and description; no other
 * fields and no reverse mapping are handled.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.Enums;
using Vallalin.Dal.Backup.Entities.Dzbackup;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Extensions
{
    public static class GroupTypeExtensions
    {
        public static GroupTypeModel ToModel(this GroupTypeEntity entity)
        {
            return new GroupTypeModel
            {
                Id = entity.Id,
                Name = entity.Name,
                Description = entity.Description,
            };
        }
    }
}
