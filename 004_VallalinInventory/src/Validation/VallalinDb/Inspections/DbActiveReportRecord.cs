/*
 * Base for inspection entries. An UpdateCommand makes an entry updatable through a DbUpdater;
 * without one it is skippable, so exactly one flag holds.
 */
using System;
using System.Threading.Tasks;

namespace Vallalin.Inventory.Validation.VallalinDb.Inspections
{
    public class DbActiveReportRecord
    {
        public string DbObject;
        public Func<DbUpdater, Task> UpdateCommand = null;
        public bool CanBeSkipped => UpdateCommand == null;
        public bool CanBeUpdated => UpdateCommand != null;
        public bool CanBeChangedByUser = false;
        public DbOperationTier Tier = DbOperationTier.DEFAULT;
    }
}
