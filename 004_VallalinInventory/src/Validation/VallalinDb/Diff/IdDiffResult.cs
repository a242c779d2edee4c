/*
 * Holds the result of comparing ids from JSON with ids in the database, in three lists: ids only
 * in JSON, ids only in the database, and ids found in both.
 */
using System.Collections.Generic;
using Vallalin.Inventory.Validation.VallalinDb;
using Vallalin.Inventory.Validation.VallalinDb.Diff;
using Vallalin.Inventory.Validation.VallalinDb.Inspections;
using Vallalin.Inventory.Database;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.Profile;

namespace Vallalin.Inventory.Validation.VallalinDb.Diff
{
	public class IdDiffResult<T>
	{
		public List<T> JsonIdsNotExistsInDb = new();
        public List<T> DbIdsNotExistsInJson = new();
        public List<T> MatchedIds = new();
	}
}
