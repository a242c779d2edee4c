/*
 * Maps integration accounts between API models, database entities, backup records and RADIUS
 * users. Backups carry the password only when asked, and a restore without one receives a
 * generated random string. ToModel asks HostService for the hosts that use the account so it can
 * report how many there are and which.
 */
using Vallalin.Common.ApiModels.Integration;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Utils;
using Vallalin.Dal.Backup.Entities.Dzbackup;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Services;
using Vallalin.Radius.Protocol;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Extensions
{
    public static class IntegrationAccountExtensions
    {
        /// <summary>
        /// Guid is copied only when the model supplies one; otherwise the entity keeps its own
        /// initial Guid value.
        /// </summary>
        public static IntegrationAccountEntity ToEntity(this IntegrationAccountModel model)
        {
            var entity = new IntegrationAccountEntity()
            {
                Id = model.Id,
                Name = model.Name,
                Login = model.Login,
                Password = model.Password,
                Description = model.Description
            };

            if (model.Guid is not null)
            {
                entity.Guid = model.Guid.Value;
            }

            return entity;
        }

        /// <summary>
        /// Devices is the number of hosts returned for this account id, and HostIds lists their ids
        /// in the order the service returned them.
        /// </summary>
        public static async Task<IntegrationAccountModel> ToModel(this IntegrationAccountEntity entity, HostService service)
        {
            var hosts = await service.GetAllByIntegrationAccountId(entity.Id);
            var model = new IntegrationAccountModel()
            {
                Id = entity.Id,
                Name = entity.Name,
                Login = entity.Login,
                Password = entity.Password,
                Description = entity.Description,
                Devices = hosts.Count,
                HostIds = hosts.Select(h => h.Id).ToArray(),
                Guid = entity.Guid
            };
            return model;
        }

        /// <summary>
        /// With includePasswords false the backup stores a null password, so it holds only identity
        /// and login data.
        /// </summary>
        public static IntegrationAccountBackupEntity ToBackupEntity(this IntegrationAccountEntity entity, bool includePasswords)
        {
            return new IntegrationAccountBackupEntity
            {
                Guid = entity.Guid,
                Name = entity.Name,
                Login = entity.Login,
                Password = includePasswords ? entity.Password : null,
                Description = entity.Description
            };
        }

        /// <summary>
        /// A backup without a password gets a generated random string from RandomStringGenerator,
        /// so the restored entity never has a null password.
        /// </summary>
        public static IntegrationAccountEntity ToEntity(this IntegrationAccountBackupEntity backupEntity)
        {
            return new IntegrationAccountEntity
            {
                Guid = backupEntity.Guid,
                Name = backupEntity.Name,
                Login = backupEntity.Login,
                Password = backupEntity.Password ?? RandomStringGenerator.Generate(5),
                Description = backupEntity.Description
            };
        }

        /// <summary>
        /// Decrypts the stored password, so the RADIUS user carries the decrypted value.
        /// </summary>
        public static RadiusUser ToRadiusUser(this IntegrationAccountEntity entity, IEncryptor encryptor) =>
            new()
            {
                Password = encryptor.Decrypt(entity.Password),
                UserName = entity.Login,
            };
    }
}
