/*
 * Collects a model's inspection entries in critical and non-critical lists. HasErrors reads only
 * the critical lists and HasWarnings only the others, so critical entries never raise a warning.
 * HasWarningsCanBeUpdated counts only non-critical entries that have an UpdateCommand.
 */
using Vallalin.Dal.DB.Entities;
using Vallalin.Common.Profile;
using System.Collections.Generic;
using System.Linq;
using Vallalin.Inventory.Validation.VallalinDb.Inspections;

namespace Vallalin.Inventory.Validation.VallalinDb
{
	public class ModelDbInspectionResult
	{
		public bool HasErrors => DbFieldsDiffersCritical.Any() || DbProblemsCritical.Any();
		public bool HasWarningsCanBeUpdated => DbFieldsDiffers.Any(d => d.CanBeUpdated) || DbProblems.Any(d => d.CanBeUpdated);
		public bool HasWarnings => DbFieldsDiffers.Any() || DbProblems.Any();

		public List<DbProblemInspection> DbProblems = new();
		public List<DbProblemInspection> DbProblemsCritical = new();
        public List<DbFieldDiffersInspection> DbFieldsDiffers = new();
        public List<DbFieldDiffersInspection> DbFieldsDiffersCritical = new();

        public ModelInfo Source;
	}
}
