/*
 * An inspection entry carrying a free-text problem description.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Inventory.Validation.VallalinDb.Inspections
{
    public class DbProblemInspection : DbActiveReportRecord
    {
        public string Problem;
    }
}
