/*
 * Reads and writes device profiles, their API object blocks, API variables and device model
 * parameters through NHibernate sessions from the injected DbContext. Every method opens its own
 * session, and every write also opens its own transaction, so no session or unit of work is shared
 * between calls. Profile JSON is encrypted with the injected IEncryptor on write and decrypted on
 * read. Block and variable JSON are stored as given. GetProfileMetadataByHost builds on
 * GetAllParametersFromApiVariable, gathering a host's parameters for a whole profile.
 */
using Vallalin.Common.Cryptography;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Telemetry.Api;

namespace Vallalin.Dal.Repositories.DeviceProfile
{
    /// <summary>
    /// Callers get back entities whose session is already disposed, because each method's using
    /// declaration closes the session when it returns.
    /// </summary>
    public class DeviceProfileRepository : IDeviceProfileRepository
    {
        private readonly DbContext _dbContext;
        private readonly IEncryptor _encryptor;

        /// <summary>
        /// Opening sessions and encrypting profile JSON depend only on these two collaborators.
        /// </summary>
        public DeviceProfileRepository(DbContext dbContext, IEncryptor encryptor)
        {
            _dbContext = dbContext;
            _encryptor = encryptor;
        }

        /// <summary>
        /// Returns every profile of the model in one query; the telemetry activity spans the
        /// session and the query and ends when the method returns.
        /// </summary>
        public async Task<IList<DeviceProfileEntity>> FindByModelId(long modelId)
        {
            using var activity = Telemetry.Tracing.Activity.Source.StartActivity(this, nameof(FindByModelId), ActivityKind.Internal);

            using var session = _dbContext.OpenSession();
            return await session.Query<DeviceProfileEntity>()
                .Where(x => x.ModelId == modelId)
                .ToListAsync();
        }

        /// <summary>
        /// Returns null when no profile has this id.
        /// </summary>
        public async Task<DeviceProfileEntity> FindOne(int profileId)
        {
            using var session = _dbContext.OpenSession();
            return await session.Query<DeviceProfileEntity>()
                .Where(x => x.Id == profileId)
                .FirstOrDefaultAsync();
        }

        public async Task<ApiObjectBlockEntity> GetApiBlockById(int blockId)
        {
            using var session = _dbContext.OpenSession();
            var res = await session.Query<ApiObjectBlockEntity>()
                .Where(x => x.Id == blockId)
                .FirstOrDefaultAsync();
            return res;
        }

#pragma warning disable CA1305 // Specify IFormatProvider
        /// <summary>
        /// The model and profile ids are written into the SQL text, so a profile id under a
        /// different model returns null. UniqueResult yields null when no row matches, and the
        /// whitespace check then skips decryption and passes the null or blank value straight back.
        /// </summary>
        public async Task<string> GetProfileJson(long modelId, int profileId)
        {
            using var session = _dbContext.OpenSession();

            var json = await session.CreateSQLQuery(
                $@"SELECT profile_json FROM device_profile WHERE model_id={modelId} AND id={profileId}")
                .UniqueResultAsync<string>();
            if (!string.IsNullOrWhiteSpace(json))
            {
                json = _encryptor.Decrypt(json);
            }

            return json;
        }

        /// <summary>
        /// Returns the stored ciphertext as is, for callers that handle encryption themselves.
        /// </summary>
        public string GetProfileJsonWithoutDecryption(long modelId, int profileId)
        {
            using var session = _dbContext.OpenSession();

            return session.CreateSQLQuery(
                $@"SELECT profile_json FROM device_profile WHERE model_id={modelId} AND id={profileId}")
                .UniqueResult<string>();
        }

        /// <summary>
        /// The JSON is encrypted before binding, so GetProfileJson can later decrypt it. The update
        /// and commit share one transaction; if the update throws, CommitAsync is never reached.
        /// </summary>
        public async Task UpdateProfileJsonAsync(int modelId, int profileId, string json)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();
            var qryStr = $@"UPDATE device_profile SET profile_json=:json where id={profileId} and model_id={modelId}";

            var qry = session.CreateSQLQuery(qryStr)
                .SetParameter("json", _encryptor.Encrypt(json));
            await qry.ExecuteUpdateAsync();
            await tx.CommitAsync();
        }

        /// <summary>
        /// Synchronous twin of UpdateProfileJsonAsync, with the same encryption and the same id and
        /// model filter.
        /// </summary>
        public void UpdateProfileJson(int modelId, int profileId, string json)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();
            var qryStr = $@"UPDATE device_profile SET profile_json=:json where id={profileId} and model_id={modelId}";

            var qry = session.CreateSQLQuery(qryStr)
                .SetParameter("json", _encryptor.Encrypt(json));
            qry.ExecuteUpdate();
            tx.Commit();
        }

        /// <summary>
        /// Unlike profile JSON, block JSON is written unencrypted.
        /// </summary>
        public async Task UpdateBlockJson(int blockId, string json)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();
            var qryStr = $@"UPDATE api_object_block SET block_json=:json where id={blockId}";

            var qry = session.CreateSQLQuery(qryStr)
                .SetParameter("json", json);
            await qry.ExecuteUpdateAsync();
            await tx.CommitAsync();
        }

        /// <summary>
        /// Variable JSON is also written unencrypted, through the same bound-parameter update.
        /// </summary>
        public async Task UpdateVarJson(int varId, string json)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();
            var qryStr = $@"UPDATE api_variable SET var_json=:json where id={varId}";

            var qry = session.CreateSQLQuery(qryStr)
                .SetParameter("json", json);
            await qry.ExecuteUpdateAsync();
            await tx.CommitAsync();
        }

        /// <summary>
        /// UpdateAsync attaches the detached block to this new session, and the commit flushes its
        /// current state as an update.
        /// </summary>
        public async Task UpdateApiBlock(ApiObjectBlockEntity block)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();

            await session.UpdateAsync(block);
            await tx.CommitAsync();
        }

        /// <summary>
        /// MergeAsync copies the detached profile's state onto an instance held by this session and
        /// returns that instance. That instance is the one passed to UpdateAsync before the commit.
        /// </summary>
        public async Task UpdateProfile(DeviceProfileEntity p)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();
            var mergedVar = await session.MergeAsync(p);
            await session.UpdateAsync(mergedVar);
            await tx.CommitAsync();
        }

        /// <summary>
        /// The variable is loaded first, inside the same transaction, so that the session deletes
        /// it as an entity.
        /// </summary>
        public async Task DeleteVariableById(int id)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();

            var var = await session.Query<ApiVariableEntity>()
                .Where(x => x.Id == id)
                .FirstOrDefaultAsync();

            await session.DeleteAsync(var);
            await tx.CommitAsync();
        }

        /// <summary>
        /// The block row is removed by one SQL statement without being loaded into the session.
        /// </summary>
        public async Task DeleteBlockById(int id)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();

            var qry =
                session.CreateSQLQuery($"DELETE FROM api_object_block WHERE id={id}");
            await qry.ExecuteUpdateAsync();
            await tx.CommitAsync();
        }

        public async Task<IList<ApiObjectBlockEntity>> GetBlocksByProfileId(int profileId)
        {
            using var session = _dbContext.OpenSession();
            var result = await session.Query<ApiObjectBlockEntity>()
                .Where(x => x.ProfileId == profileId)
                .ToListAsync();
            return result;
        }

        /// <summary>
        /// SaveOrUpdateAsync inserts or updates depending on the entity's identifier, so this
        /// serves both new and existing parameters.
        /// </summary>
        public async Task AddDeviceModelParameter(DeviceModelParameterEntity dbDmp)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();

            await session.SaveOrUpdateAsync(dbDmp);
            await tx.CommitAsync();
        }

        /// <summary>
        /// All parameters are saved in one transaction and committed together after the loop. An
        /// empty sequence commits an empty transaction.
        /// </summary>
        public async Task SaveParameters(IEnumerable<DeviceModelParameterEntity> parameters)
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();

            foreach (var parameter in parameters)
            {
                await session.SaveOrUpdateAsync(parameter).ConfigureAwait(false);
            }

            await transaction.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Keys are block ids, and values are the StringIndex values to remove from that block for
        /// this host. For example, {5: {"a","b"}} with hostId 3 deletes host 3's parameters in
        /// block 5 whose StringIndex is "a" or "b". Each block costs one query, and every deletion
        /// commits in one transaction at the end.
        /// </summary>
        public async Task DeleteParametersFromBlocks(Dictionary<int, HashSet<string>> parametersToBeRemoved, int hostId)
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();

            foreach (var parametersToBeRemovedFromBlock in parametersToBeRemoved)
            {
                var dmps = await session.Query<DeviceModelParameterEntity>()
                    .Where(x => x.HostId == hostId &&
                                x.BlockId == parametersToBeRemovedFromBlock.Key &&
                                parametersToBeRemovedFromBlock.Value.Contains(x.StringIndex))
                    .ToListAsync()
                    .ConfigureAwait(false);

                foreach (var dmp in dmps)
                {
                    await session.DeleteAsync(dmp).ConfigureAwait(false);
                }
            }

            await transaction.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the same block-to-StringIndex filter as DeleteParametersFromBlocks, but sets Missed
        /// on each match to the given flag instead of deleting it. All changes commit together.
        /// </summary>
        public async Task ChangeParametersMissed(Dictionary<int, HashSet<string>> parametersToBeChanged, int hostId, bool missed)
        {
            using var session = _dbContext.OpenSession();
            using var transaction = session.BeginTransaction();

            foreach (var param in parametersToBeChanged)
            {
                var dmps = await session.Query<DeviceModelParameterEntity>()
                    .Where(x => x.HostId == hostId &&
                                x.BlockId == param.Key &&
                                param.Value.Contains(x.StringIndex))
                    .ToListAsync()
                    .ConfigureAwait(false);

                foreach (var dmp in dmps)
                {
                    dmp.Missed = missed;
                    await session.SaveOrUpdateAsync(dmp).ConfigureAwait(false);
                }
            }

            await transaction.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The set becomes an IN-style filter on Id; ids with no matching row are simply absent
        /// from the result.
        /// </summary>
        public async Task<IList<ApiVariableEntity>> GetApiVariableByIds(ISet<int> varIds)
        {
            using var session = _dbContext.OpenSession();
            var result = await session.Query<ApiVariableEntity>()
                .Where(x => varIds.Contains(x.Id))
                .ToListAsync();
            return result;
        }

        /// <summary>
        /// Runs the same query as FindByModelId, with an int model id and no telemetry activity.
        /// </summary>
        public async Task<IList<DeviceProfileEntity>> GetProfilesByModelId(int modelId)
        {
            using var session = _dbContext.OpenSession();
            var deviceProfileEntities = await session.Query<DeviceProfileEntity>()
                .Where(x => x.ModelId == modelId)
                .ToListAsync();
            return deviceProfileEntities;
        }

        /// <summary>
        /// Returns null when no variable has this id.
        /// </summary>
        public async Task<ApiVariableEntity> GetApiVariableById(int variableId)
        {
            using var session = _dbContext.OpenSession();
            var res = await session.Query<ApiVariableEntity>()
                .Where(x => x.Id == variableId)
                .FirstOrDefaultAsync();
            return res;
        }

        /// <summary>
        /// Follows the merge-then-update pattern of UpdateProfile for a detached variable.
        /// </summary>
        public async Task UpdateApiVariable(ApiVariableEntity var)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();
            var mergedVar = await session.MergeAsync(var);
            await session.UpdateAsync(mergedVar);
            await tx.CommitAsync();
        }

        /// <summary>
        /// The list becomes a HashSet, so duplicates collapse according to ApiVariableEntity's own
        /// equality.
        /// </summary>
        public async Task<HashSet<ApiVariableEntity>> GetApiVariablesFromBlock(int apiObjectBlockId)
        {
            using var session = _dbContext.OpenSession();
            var result = await session.Query<ApiVariableEntity>()
                .Where(x => x.ApiObjectBlockId == apiObjectBlockId)
                .ToListAsync();
            return result.ToHashSet();
        }

        /// <summary>
        /// Returns only parameters bound to this host; rows with a null HostId are left out.
        /// </summary>
        public async Task<HashSet<DeviceModelParameterEntity>> GetHostParametersFromApiVariable(int variableId, int hostId)
        {
            using var session = _dbContext.OpenSession();
            var result = await session.Query<DeviceModelParameterEntity>()
                .Where(x => x.VariableId == variableId &&
                            x.HostId == hostId)
                .ToListAsync();
            return result.ToHashSet();
        }

        /// <summary>
        /// Unlike GetHostParametersFromApiVariable, this also returns rows whose HostId is null
        /// alongside the host's own rows.
        /// </summary>
        public async Task<HashSet<DeviceModelParameterEntity>> GetAllParametersFromApiVariable(int variableId, int hostId)
        {
            using var session = _dbContext.OpenSession();
            var result = await session.Query<DeviceModelParameterEntity>()
                .Where(x => x.VariableId == variableId &&
                            (x.HostId == hostId || x.HostId == null))
                .ToListAsync();
            return result.ToHashSet();
        }

        /// <summary>
        /// Inserts or updates the variable depending on its identifier, in its own transaction.
        /// </summary>
        public async Task AddVariable(ApiVariableEntity var)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();

            await session.SaveOrUpdateAsync(var);
            await tx.CommitAsync();
        }

        /// <summary>
        /// Inserts or updates the block depending on its identifier, in its own transaction.
        /// </summary>
        public async Task AddBlock(ApiObjectBlockEntity block)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();

            await session.SaveOrUpdateAsync(block);
            await tx.CommitAsync();
        }

        /// <summary>
        /// Inserts or updates the profile depending on its identifier, in its own transaction.
        /// </summary>
        public async Task AddProfile(DeviceProfileEntity profileModelEntity)
        {
            using var session = _dbContext.OpenSession();
            using var tx = session.BeginTransaction();

            await session.SaveOrUpdateAsync(profileModelEntity);
            await tx.CommitAsync();
        }


        /// <summary>
        /// Variables without an Id are skipped. Each remaining variable triggers one
        /// GetAllParametersFromApiVariable call with its own session, so a profile with ten
        /// identified variables costs ten queries. BuildMaps runs only after DeviceModelParameters
        /// is assigned, because it reads the metadata assembled here.
        /// </summary>
        public async Task<ProfileMetadata> GetProfileMetadataByHost(ProfileInfo profile, int hostId)
        {
            var res = new ProfileMetadata
            {
                Profile = profile,
            };

            var dmpDict = new List<DeviceModelParameterEntity>();
            foreach (var v in profile.AllVariables.Where(v => v.Id.HasValue))
            {
                var dmps = await GetAllParametersFromApiVariable(v.Id.Value, hostId);
                dmpDict.AddRange(dmps);
            }

            res.DeviceModelParameters = dmpDict.ToImmutableList();

            res.BuildMaps();
            return res;
        }

        /// <summary>
        /// ToList materializes the profiles before the session is disposed; a deferred query
        /// returned past the using declaration would run against a closed session.
        /// </summary>
        public IEnumerable<DeviceProfileEntity> GetAll()
        {
            using var session = _dbContext.OpenSession();

            var profiles = session.Query<DeviceProfileEntity>().ToList();
            return profiles;
        }

        /// <summary>
        /// The cast to long? makes an empty table yield null instead of failing, and the method
        /// maps that to 0. Profile ids 1 and 7 give 7; no profiles give 0.
        /// </summary>
        public async Task<long> GetProfileMaxIdAsync()
        {
            using var session = _dbContext.OpenSession();

            var maxId = await session.Query<DeviceProfileEntity>()
                .MaxAsync(x => (long?)x.Id)
                .ConfigureAwait(false);

            return maxId ?? 0;
        }

        /// <summary>
        /// Uses the same nullable-max pattern for blocks, returning 0 when the table is empty.
        /// </summary>
        public async Task<long> GetBlockMaxIdAsync()
        {
            using var session = _dbContext.OpenSession();

            var maxId = await session.Query<ApiObjectBlockEntity>()
                .MaxAsync(x => (long?)x.Id)
                .ConfigureAwait(false);

            return maxId ?? 0;
        }

        /// <summary>
        /// Uses the same nullable-max pattern for variables, returning 0 when the table is empty.
        /// </summary>
        public async Task<long> GetVariableMaxIdAsync()
        {
            using var session = _dbContext.OpenSession();

            var maxId = await session.Query<ApiVariableEntity>()
                .MaxAsync(x => (long?)x.Id)
                .ConfigureAwait(false);

            return maxId ?? 0;
        }
    }
}
