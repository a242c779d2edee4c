/*
 * Compares an ID list from the database with one from JSON and splits the IDs into those found
 * only in the database, only in JSON, and in both.
 */
using Vallalin.Dal.DB.Entities;
using Vallalin.Inventory.Validation.VallalinDb.Diff;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Inventory.Validation.VallalinDb
{
    public class DbInspectHelper
    {
        public static IdDiffResult<T> CompareIdList<T>(IList<T> dbIds, IList<T> jsonIds, bool keepOriginalOrder = false)
        {
            IdDiffResult<T> res = new IdDiffResult<T>();
            // Hash sets collapse repeated IDs, so each ID appears at most once in any result list.
            HashSet<T> dbIdsHashSet = new HashSet<T>(dbIds);
            HashSet<T> jsonIdsHashSet = new HashSet<T>(jsonIds);

            // Starts as the union, and every one-sided ID is removed below, which leaves the
            // intersection. For example, db {1,2,3} and json {2,3,4} give union {1,2,3,4};
            // removing 1 and 4 leaves {2,3}.
            HashSet<T> matchedIds = new HashSet<T>();
            matchedIds.UnionWith(dbIds);
            matchedIds.UnionWith(jsonIds);

            foreach (var t in dbIdsHashSet)
            {
                if (!jsonIdsHashSet.Contains(t))
                {
                    res.DbIdsNotExistsInJson.Add(t);
                    matchedIds.Remove(t);
                }
            }

            foreach (var t in jsonIdsHashSet)
            {
                if (!dbIdsHashSet.Contains(t))
                {
                    res.JsonIdsNotExistsInDb.Add(t);
                    matchedIds.Remove(t);
                }
            }

            res.MatchedIds = matchedIds.ToList();

            // When sorting is skipped, the lists follow the hash sets' enumeration order rather
            // than the input order. Sorting uses the default comparer, so T must be comparable.
            if (!keepOriginalOrder)
            {
                res.JsonIdsNotExistsInDb = res.JsonIdsNotExistsInDb.OrderBy(i => i).ToList();
                res.DbIdsNotExistsInJson = res.DbIdsNotExistsInJson.OrderBy(i => i).ToList();
                res.MatchedIds = res.MatchedIds.OrderBy(i => i).ToList();
            }

            return res;
        }
    }
}
