/*
 * Moves host attributes between the database entity and two backup shapes, one per backup format,
 * and flattens the Xlsx shape into a single key=value line and back. ToStringExceptName and
 * FromStringExceptName work as a pair: the name travels separately, and the rest of the attribute
 * is written as comma-separated pairs that the parser splits again.
 */
using System;
using System.Text.RegularExpressions;
using Vallalin.Dal.Backup.Entities.Dzbackup;
using Vallalin.Dal.Backup.Entities.Xlsx;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Extensions
{
    public static class HostAttributeExtensions
    {
        public static Dal.Backup.Entities.Dzbackup.HostAttributeBackupEntity ToBackupEntity(this HostAttributeEntity entity)
        {
            var backupEntity = new Dal.Backup.Entities.Dzbackup.HostAttributeBackupEntity
            {
                Name = entity.Name,
                Type = entity.GetAttributeType(),
                Value = entity.Value,
                Title = entity.Title,
                Required = entity.Required,
                SourceVar = entity.SourceVar,
            };

            return backupEntity;
        }

        public static Dal.Backup.Entities.Xlsx.HostAttributeBackupEntity ToXlsxBackupEntity(this HostAttributeEntity entity)
        {
            var backupEntity = new Dal.Backup.Entities.Xlsx.HostAttributeBackupEntity
            {
                Name = entity.Name,
                Type = entity.GetAttributeType(),
                Value = entity.Value,
                Title = entity.Title,
                Required = entity.Required,
                SourceVar = entity.SourceVar,
            };

            return backupEntity;
        }

        /// <summary>
        /// Attributes restored from a backup are always marked FromProfile, and the type enum is
        /// stored as its name.
        /// </summary>
        public static HostAttributeEntity ToEntity(this Dal.Backup.Entities.Dzbackup.HostAttributeBackupEntity backupEntity, HostEntity host)
        {
            return new HostAttributeEntity
            {
                Name = backupEntity.Name,
                Type = backupEntity.Type.ToString("G"),
                Value = backupEntity.Value,
                Title = backupEntity.Title,
                Required = backupEntity.Required,
                SourceVar = backupEntity.SourceVar,
                FromProfile = true,
                Host = host,
            };
        }

        /// <summary>
        /// Required prints as True or False and type as the enum name; the parser reads both back
        /// because bool.Parse and the case-insensitive Enum.Parse ignore case. A null title or
        /// value is written as nothing after its "=".
        /// </summary>
        public static string ToStringExceptName(this Dal.Backup.Entities.Xlsx.HostAttributeBackupEntity entity)
        {
            // example: title=Maximum Protocols, required=true, sourceVar=MaxProtocols, value=30, type=Text
            return $"title={entity.Title}, required={entity.Required}, sourceVar={entity.SourceVar}, value={entity.Value}, type={entity.Type:G}";
        }

        /// <summary>
        /// Fields missing from the string keep the defaults set here: Text type, not required, and
        /// null title, sourceVar and value. Keys are matched case-sensitively, so "Title=x" is
        /// neither split on nor read.
        /// </summary>
        public static Dal.Backup.Entities.Xlsx.HostAttributeBackupEntity FromStringExceptName(this string str, string name)
        {
            // example: title=Maximum Protocols, required=true, sourceVar=MaxProtocols, value=30, type=Text
            var backupEntity = new Dal.Backup.Entities.Xlsx.HostAttributeBackupEntity
            {
                Type = Common.Enums.ValueType.Text,
                Name = name,
                Required = false,
            };

            // Splitting only on commas followed by a known key, so a title or value may itself
            // contain a comma.
            var parts = Regex.Split(str, @",\s*(?=(?:title|required|sourceVar|value|type)=)");
            foreach (var p in parts)
            {
                // Trim drops spaces before the key and after the value, but a space right after
                // "=" stays, so "title= X" yields " X".
                var part = p.Trim();
                var keyValue = part.Split("=", 2);
                // Parts without "=" are skipped; the value keeps any further "=";
                // unknown keys are ignored.
                if (keyValue.Length == 2)
                {
                    switch (keyValue[0])
                    {
                        case "title":
                            // An empty title after "=" becomes an empty string, not null, so a
                            // null title does not come back as null.
                            backupEntity.Title = keyValue[1];
                            break;
                        case "required":
                            // bool.Parse throws FormatException for anything other than true or
                            // false, ignoring case and surrounding spaces.
                            backupEntity.Required = bool.Parse(keyValue[1]);
                            break;
                        case "sourceVar":
                            backupEntity.SourceVar = keyValue[1];
                            break;
                        case "value":
                            backupEntity.Value = keyValue[1];
                            break;
                        case "type":
                            // An unknown type name throws ArgumentException.
                            backupEntity.Type = Enum.Parse<Common.Enums.ValueType>(keyValue[1], true);
                            break;
                    }
                }
            }

            return backupEntity;
        }
    }
}
