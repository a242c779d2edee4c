/*
 * Reads and writes device model rows through NHibernate, opening a new session from the shared
 * DbContext in every method and disposing it before returning, so any entity handed back is
 * detached from its session. Each write runs in its own transaction that is committed only as the
 * last step, so an exception before that point leaves nothing committed. The model_json column
 * holds encrypted text: UpdateModelJson and UpdateModelJsonAsync encrypt through IEncryptor before
 * storing, GetModelJson decrypts on the way out, and GetModelJsonWithoutDecryption returns the
 * stored text unchanged. Only GetAllAsync and HasSoftware start a tracing activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Cryptography;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate;
using NHibernate.Linq;
using static Vallalin.Dal.Telemetry.Tracing;
using Telemetry.Api;

namespace Vallalin.Dal.Repositories.DeviceModel
{
    public class DeviceModelRepository : IDeviceModelRepository
    {
        private readonly DbContext _dbContext;
        private readonly IEncryptor _encryptor;

        public DeviceModelRepository(DbContext dbContext, IEncryptor encryptor)
        {
            _dbContext = dbContext;
            _encryptor = encryptor;
        }

        public async Task<IEnumerable<DeviceModelEntity>> GetAllAsync()
        {
            // The activity is disposed when the method exits, so its span covers opening the
            // session and running the query.
            using var activity = Activity.Source.StartActivity(this, nameof(GetAllAsync), System.Diagnostics.ActivityKind.Internal);
            using (var session = _dbContext.OpenSession())
            {
                return await session.Query<DeviceModelEntity>().ToListAsync();
            }
        }

        public async Task<bool> HasSoftware()
        {
            using var activity = Activity.Source.StartActivity(this, nameof(HasSoftware), System.Diagnostics.ActivityKind.Internal);
            using (var session = _dbContext.OpenSession())
            {
                // The query is translated to SQL with a join to the host type, so it yields true
                // as soon as one model has the Software host type name, and no entities are
                // loaded.
                return await session.Query<DeviceModelEntity>().Where(x => x.HostType.Name == HostTypeNames.Software).AnyAsync();
            }
        }


        /// <summary>
        /// This is the synchronous counterpart of GetAllAsync and starts no tracing activity.
        /// </summary>
        public IEnumerable<DeviceModelEntity> GetAll()
        {
            using (var session = _dbContext.OpenSession())
            {
                return session.Query<DeviceModelEntity>().ToList();
            }
        }

        public async Task<DeviceModelEntity> FindOne(long id)
        {
            using (var session = _dbContext.OpenSession())
            {
                // FirstOrDefaultAsync yields null when no row has this id.
                return await session.Query<DeviceModelEntity>().Where(x => x.Id == id).FirstOrDefaultAsync();
            }
        }

        public async Task<long> GetMaxIdAsync()
        {
            using (var session = _dbContext.OpenSession())
            {
                // The cast to long? lets Max over an empty table yield null instead of throwing,
                // and GetValueOrDefault turns that null into 0. For example, no rows gives 0, and
                // ids 3 and 7 give 7.
                var res = await session.Query<DeviceModelEntity>().MaxAsync(x => (long?)x.Id).ConfigureAwait(false);
                return res.GetValueOrDefault();
            }
        }

        public async Task DeleteAll()
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Every model is loaded and deleted one by one through the session rather than
                    // by a bulk statement. All of the deletes become visible together at the
                    // commit below.
                    var models = await session.Query<DeviceModelEntity>()
                        .ToListAsync()
                        .ConfigureAwait(false);

                    foreach (var model in models)
                    {
                        await session.DeleteAsync(model)
                            .ConfigureAwait(false);
                    }

                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
        }

        public async Task AddModel(DeviceModelEntity m)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    // SaveOrUpdateAsync picks insert or update from the entity's identifier, and
                    // the commit flushes the change.
                    await session.SaveOrUpdateAsync(m);
                    await tx.CommitAsync();
                }
            }
        }

        public async Task UpdateModel(DeviceModelEntity m)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    // Loading the current row puts the persistent instance into this session, so
                    // the merge below copies m's state onto it.
                    var orig = await session.Query<DeviceModelEntity>().Where(x => x.Id == m.Id).FirstOrDefaultAsync();
                    // MergeAsync returns the session-bound instance carrying m's values, and m
                    // itself stays detached. The update is then written when the transaction is
                    // committed.
                    var res = await session.MergeAsync(m);
                    await session.UpdateAsync(res);
                    await tx.CommitAsync();
                }
            }
        }


        public async Task UpdateModelsHostType(long modelId, int newHostTypeId)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    // This raw SQL changes only the host_type column. A nonexistent id affects
                    // zero rows and raises no error.
                    var qryStr = $"UPDATE device_model SET host_type={newHostTypeId} WHERE id={modelId}";
                    var qry = session.CreateSQLQuery(qryStr);
                    await qry.ExecuteUpdateAsync();
                    await tx.CommitAsync();
                }
            }
        }

        public async Task<string> GetModelJson(long modelId)
        {
            using (var session = _dbContext.OpenSession())
            {
                // UniqueResultAsync returns null when no row matches. Blank or null values skip
                // decryption and are returned as they are.
                string json = await session.CreateSQLQuery(@$"SELECT model_json FROM device_model WHERE id={modelId}")
                    .UniqueResultAsync<string>();
                if (!string.IsNullOrWhiteSpace(json))
                {
                    json = _encryptor.Decrypt(json);
                }

                return json;
            }
        }

        /// <summary>
        /// This returns the stored, still encrypted text, and it runs synchronously.
        /// </summary>
        public string GetModelJsonWithoutDecryption(long modelId)
        {
            using (var session = _dbContext.OpenSession())
            {
                var res = session.CreateSQLQuery(@$"SELECT model_json FROM device_model WHERE id={modelId}")
                    .UniqueResult<string>();
                
                return res;
            }
        }

        public async Task UpdateModelJsonAsync(int modelId, string json)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    // The JSON is bound as the :json parameter after encryption, so the stored
                    // form is what GetModelJson expects to decrypt.
                    var qryStr = $"UPDATE device_model SET model_json=:json where id={modelId}";
                    var qry = session.CreateSQLQuery(qryStr);
                    qry.SetParameter<string>("json", _encryptor.Encrypt(json));
                    await qry.ExecuteUpdateAsync();
                    await tx.CommitAsync();
                }
            }
        }

        /// <summary>
        /// This is the synchronous twin of UpdateModelJsonAsync, with the same encryption and a
        /// single-row update.
        /// </summary>
        public void UpdateModelJson(int modelId, string json)
        {
            using (var session = _dbContext.OpenSession())
            {
                using (var tx = session.BeginTransaction())
                {
                    var qryStr = $"UPDATE device_model SET model_json=:json where id={modelId}";
                    var qry = session.CreateSQLQuery(qryStr);
                    qry.SetParameter<string>("json", _encryptor.Encrypt(json));
                    qry.ExecuteUpdate();
                    tx.Commit();
                }
            }
        }
    }
}
