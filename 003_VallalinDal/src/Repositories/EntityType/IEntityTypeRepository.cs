using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.EntityType;

public interface IEntityTypeRepository
{
    Task<EntityTypeEntity> Get(int id);
}
