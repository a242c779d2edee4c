/*
 * Converts group attributes between the database entity, the API model and the backup form, so a
 * backup can be written from stored attributes and later turned back into entities attached to a
 * group.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Dal.Backup.Entities.Dzbackup;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Extensions
{
    public static class GroupAttributeExtensions
    {
        public static GroupAttributeModel ToModel(this GroupAttributeEntity entity)
        {
            return new GroupAttributeModel
            {
                Id = entity.Id,
                Name = entity.Name,
                Value = entity.Value,
                Type = entity.Type,
            };
        }

        /// <summary>
        /// The backup copy keeps no Id and takes its Type from GetValueType rather than from the
        /// stored Type string.
        /// </summary>
        public static GroupAttributeBackupEntity ToBackupEntity(this GroupAttributeEntity entity)
        {
            var backupEntity = new GroupAttributeBackupEntity
            {
                Name = entity.Name,
                Type = entity.GetValueType(),
                Value = entity.Value,
            };
            return backupEntity;
        }

        /// <summary>
        /// The enum type is stored by its name ("G" format), the group is attached here, and the Id
        /// is left at its default.
        /// </summary>
        public static GroupAttributeEntity ToEntity(this GroupAttributeBackupEntity entity, GroupEntity group)
        {
            var requiredEntity = new GroupAttributeEntity
            {
                Name = entity.Name,
                Type = entity.Type.ToString("G"),
                Value = entity.Value,
                Group = group,
            };
            return requiredEntity;
        }
    }
}
