using Vallalin.Common.Licensing;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.LicenseAgentEntity
{
    using LicenseAgentEntity = Vallalin.Dal.DB.Entities.LicenseAgentEntity;

    /// <summary>
    /// Интерфейс репозиторий для работы с сущностями типа <see cref="LicenseAgentEntity"/>.
    /// </summary>
    public interface ILicenseAgentRepository
    {
        /// <summary>
        /// Добавить или изменить сущность.
        /// </summary>
        /// <param name="entity">Сущность.</param>
        /// <returns>Ничего.</returns>
        Task SaveAsync(LicenseAgentEntity entity);

        /// <summary>
        /// Добавить или изменить сущность.
        /// </summary>
        /// <param name="entities">Список сущностей.</param>
        /// <returns>Ничего.</returns>
        Task SaveAsync(List<LicenseAgentEntity> entities);

        /// <summary>
        /// Удалить сущность.
        /// </summary>
        /// <param name="id">Идентификатор сущности.</param>
        /// <returns>Ничего.</returns>
        Task DeleteAsync(int id);

        /// <summary>
        /// Удалить сущности.
        /// </summary>
        /// <param name="ids">Идентификаторы сущностей.</param>
        /// <returns>Ничего.</returns>
        Task DeleteAsync(int[] ids);

        /// <summary>
        /// Удалить сущности по серийным номерам.
        /// </summary>
        /// <param name="serialNumbers">Серийные номера.</param>
        /// <returns>Ничего.</returns>
        Task DeleteBySerialNumbersAsync(string[] serialNumbers);

        /// <summary>
        /// Получить список всех сущностей.
        /// </summary>
        /// <returns>Список сущностей.</returns>
        Task<List<LicenseAgentEntity>> GetAll();

        /// <summary>
        /// Получить сущность по идентификаторам.
        /// </summary>
        /// <param name="ids">Идентификаторы сущностей.</param>
        /// <returns>Список сущностей.</returns>
        Task<List<LicenseAgentEntity>> Get(int[] ids);

        /// <summary>
        /// Получить конкретную сущность.
        /// </summary>
        /// <param name="id">Идентификатор сущности.</param>
        /// <returns>Сущность.</returns>
        Task<LicenseAgentEntity> Get(int id);

        /// <summary>
        /// Получить конкретную сущность.
        /// </summary>
        /// <param name="hostSerialNumber">Серийный номер.</param>
        /// <returns>Сущность.</returns>
        Task<LicenseAgentEntity> GetBySerialNumber(string hostSerialNumber);

        /// <summary>
        /// Получить конкретную сущность.
        /// </summary>
        /// <param name="hostSerialNumber">Серийный номер.</param>
        /// <returns>Сущность.</returns>
        Task<List<LicenseAgentEntity>> GetBySerialNumber(string[] hostSerialNumber);

        /// <summary>
        /// Удалить все сущности.
        /// </summary>
        /// <returns>Ничего.</returns>
        Task DeleteAll();

        /// <summary>
        /// Получить лицензию по идентификатору лицензии.
        /// </summary>
        /// <param name="licenseAgentIdentification">Идентификатора агента.</param>
        /// <returns>Сущность лицензии.</returns>
        Task<LicenseAgentEntity?> GetByIdentificator(LicenseAgentIdentification licenseAgentIdentification);
    }
}
