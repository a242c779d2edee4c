/*
 * Deletes a profile's stored rows by collecting the database ids of its object and list blocks and
 * their variables from a ProfileInfo, then issuing SQL deletes keyed by those ids. Rows keyed by
 * variable id go first, then variables, blocks and the profile row itself, and finally the
 * matching id_map rows. Each statement runs through ExecSql in its own session and transaction, so
 * a statement that throws leaves the earlier deletions committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Common.Profile;
using Newtonsoft.Json;
using NHibernate.Util;

namespace Vallalin.Inventory.Validation.VallalinDb
{
    public class DbProfileRemover
    {
        private readonly DbContext dbContext;

        public DbProfileRemover(DbContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public async Task RemoveProfile(ProfileInfo profile)
        {
            var blockIds = new List<int>();
            var varIds = new List<int>();

            // Blocks without an Id are skipped together with all their variables, even variables
            // that have an Id.
            foreach (var b in profile.ObjectBlocks.Where(b => b.Id.HasValue))
            {
                blockIds.Add(b.Id.Value);
                foreach (var v in b.Vars.Where(v => v.Id.HasValue))
                    varIds.Add(v.Id.Value);
            }
            foreach (var b in profile.ListBlocks.Where(b => b.Id.HasValue))
            {
                blockIds.Add(b.Id.Value);
                foreach (var v in b.Vars.Where(v => v.Id.HasValue))
                    varIds.Add(v.Id.Value);
            }

            // For example, blocks 5 and 7 with variables 11 and 12 give "5,7" and "11,12" for the
            // IN lists.
            var blocksStr = String.Join(',', blockIds);
            var vidsStr = String.Join(',', varIds);

            // These groups are skipped when no ids were collected, so no statement is sent with an
            // empty IN list.
            if (varIds.Count > 0)
            {
                await ExecSql($"DELETE FROM device_model_parameter WHERE variable_id IN ({vidsStr})");
                await ExecSql($"DELETE FROM api_variable WHERE id IN ({vidsStr})");
            }
            if (blockIds.Count > 0)
                await ExecSql($"DELETE FROM api_object_block WHERE id IN ({blocksStr})");
            await ExecSql($"DELETE FROM device_profile WHERE id={profile.ProfileId}");

            // The id_map cleanup pairs each type_id with one id set: variable ids, then block ids,
            // then the profile id.
            if (varIds.Count > 0)
                await ExecSql($"DELETE FROM id_map WHERE type_id=4 AND numeric_id IN({vidsStr})");
            if (blockIds.Count > 0)
                await ExecSql($"DELETE FROM id_map WHERE type_id=3 AND numeric_id IN({blocksStr})");
            await ExecSql($"DELETE FROM id_map WHERE type_id=2 AND numeric_id={profile.ProfileId}");
        }

        private async Task ExecSql(string sql)
        {
            using (var session = dbContext.OpenSession())
            using (var tx = session.BeginTransaction())
            {
                Console.WriteLine($" running query: " + sql);
                var qry = session.CreateSQLQuery(sql);
                await qry.ExecuteUpdateAsync();
                await tx.CommitAsync();
            }
        }
    }
}
