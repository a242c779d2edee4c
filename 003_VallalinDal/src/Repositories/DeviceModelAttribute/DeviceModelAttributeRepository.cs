/*
 * Reads and writes the attributes that belong to device models, opening a separate NHibernate
 * session from DbContext for every call. Deletes, inserts and updates each run inside their own
 * transaction, which is committed at the end. New attributes take their id from a database
 * sequence before they are saved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;
using static Vallalin.Dal.Telemetry.Tracing;
using Telemetry.Api;

namespace Vallalin.Dal.Repositories.DeviceModelAttribute
{
    public class DeviceModelAttributeRepository : IDeviceModelAttributeRepository
    {
        private readonly DbContext _dbContext;

        public DeviceModelAttributeRepository(DbContext dbContext)
        {
            _dbContext = dbContext;
        }
        public async Task<List<Vallalin.Dal.DB.Entities.DeviceModelAttributeEntity>> GetAllByModel(long deviceModelId)
        {
            using var activity = Activity.Source.StartActivity(this, nameof(GetAllByModel), System.Diagnostics.ActivityKind.Internal);
            using (var session = _dbContext.OpenSession())
            {
                // The result is an empty list when the model has no attributes. Only this method
                // is traced.
                return await session.Query<Vallalin.Dal.DB.Entities.DeviceModelAttributeEntity>()
                    .Where(x => x.DeviceModelId == deviceModelId)
                    .ToListAsync();
            }
        }

        public async Task DeleteById(int id)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    // The attribute is looked up and deleted inside the same transaction, so both
                    // steps commit together.
                    var atr = await session.Query<Vallalin.Dal.DB.Entities.DeviceModelAttributeEntity>()
                        .FirstOrDefaultAsync(x => x.Id == id);
                    await session.DeleteAsync(atr);
                    await tx.CommitAsync();
                }
            }
        }

        public async Task InsertModelAttrubute(DeviceModelAttributeEntity entity)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    // nextval reserves the next value of the sequence. The value is narrowed to
                    // int and set on the caller's entity before saving, so the entity carries its
                    // new id afterwards.
                    long id = await session.CreateSQLQuery("SELECT nextval('device_model_attribute_id_seq')")
                        .UniqueResultAsync<long>();
                    entity.Id = (int)id;

                    await session.SaveOrUpdateAsync(entity);
                    await tx.CommitAsync();
                }
            }
        }


        /// <summary>
        /// The result is null when no attribute has this id.
        /// </summary>
        public async Task<Vallalin.Dal.DB.Entities.DeviceModelAttributeEntity> GetById(int attrId)
        {
            using (var session = _dbContext.OpenSession())
            {
                return await session.Query<Vallalin.Dal.DB.Entities.DeviceModelAttributeEntity>().Where(x => x.Id == attrId)
                    .FirstOrDefaultAsync();
            }
        }

        public async Task UpdateAttribute(Vallalin.Dal.DB.Entities.DeviceModelAttributeEntity a)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    // This works like DeviceModelRepository.UpdateModel but without loading the
                    // row first: MergeAsync returns the session-bound copy, and the commit writes
                    // it.
                    var res = await session.MergeAsync(a);
                    await session.UpdateAsync(res);
                    await tx.CommitAsync();
                }
            }
        }

    }
}
