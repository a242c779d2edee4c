/*
 * An inspection entry recording a field whose JSON and database values differ, with a free-text
 * comment.
 */
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;

namespace Vallalin.Inventory.Validation.VallalinDb.Inspections
{
	public class DbFieldDiffersInspection : DbActiveReportRecord
	{
		public string JsonValue;
        public string DbValue;
        public string Comment;
	}
}
