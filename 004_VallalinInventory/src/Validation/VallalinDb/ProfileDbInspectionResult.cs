/*
 * Collects a profile's inspection entries, split into critical and non-critical problems and field
 * mismatches. HasErrors reads the critical lists, HasWarnings the others, and
 * HasWarningsCanBeUpdated only non-critical entries carrying an UpdateCommand. Source is visible
 * only inside this assembly.
 */
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.Profile;
using System.Collections.Generic;
using System.Linq;
using Vallalin.Inventory.Validation.VallalinDb.Inspections;

namespace Vallalin.Inventory.Validation.VallalinDb
{
	public class ProfileDbInspectionResult
	{
		public bool HasErrors => DbFieldsDiffersCritical.Any() || DbProblemsCritical.Any();
		public bool HasWarnings => DbFieldsDiffers.Any() || DbProblems.Any();
        public bool HasWarningsCanBeUpdated => DbFieldsDiffers.Any(d => d.CanBeUpdated) || DbProblems.Any(d => d.CanBeUpdated);


        public List<DbProblemInspection> DbProblems = new();
        public List<DbProblemInspection> DbProblemsCritical = new();
        public List<DbFieldDiffersInspection> DbFieldsDiffers = new();
        public List<DbFieldDiffersInspection> DbFieldsDiffersCritical = new();

        internal ProfileInfo Source;
    }
}
