/*
 * Writes inspection results for a model or a profile to an InventoryLogger: a status heading
 * first, then one line per recorded problem or field mismatch, with critical entries prefixed by
 * CRIT!. The status checks are independent, so a result with both errors and warnings prints both
 * lines. OK appears only when all four lists are empty.
 */
using Vallalin.Inventory.Validation.VallalinDb;
using Vallalin.Inventory.Validation.VallalinDb.Inspections;

namespace Vallalin.Inventory.Tools
{
    public class DbValidationDumper
    {
        public void DumpModelValidation(ModelDbInspectionResult modelRes, InventoryLogger logger)
        {
            logger.WriteLine("Model status:");

            if (modelRes.HasErrors)
            {
                logger.WriteLine(" - CRITICAL ERRORS");
            }
            if (modelRes.HasWarnings)
            {
                logger.WriteLine(" - WARNINGS");
            }
            if (!modelRes.HasWarnings && !modelRes.HasErrors)
            {
                logger.WriteLine(" - OK");
            }

            // Model output order is critical problems, other problems, critical field mismatches,
            // then other mismatches.
            foreach (var problem in modelRes.DbProblemsCritical)
            {
                logger.WriteLine($"CRIT! {problem.DbObject} '{problem.Problem}'");
            }
            foreach (var problem in modelRes.DbProblems)
            {
                logger.WriteLine(problem.DbObject + " '" + problem.Problem + "'");
            }
            foreach (var problem in modelRes.DbFieldsDiffersCritical)
            {
                logger.WriteLine($"CRIT! {problem.DbObject} DB '{problem.DbValue}' JSON '{problem.JsonValue}'");
            }
            foreach (var problem in modelRes.DbFieldsDiffers)
            {
                logger.WriteLine($"{problem.DbObject} DB '{problem.DbValue}' JSON '{problem.JsonValue}'");
            }
        }
        
        public void DumpProfileValidation(ProfileDbInspectionResult profileRes, InventoryLogger logger)
        {
            logger.WriteLine("Profile status:");

            if (profileRes.HasErrors)
            {
                logger.WriteLine(" - CRITICAL ERRORS");
            }
            if (profileRes.HasWarnings)
            {
                logger.WriteLine(" - WARNINGS");
            }
            if (!profileRes.HasWarnings && !profileRes.HasErrors)
            {
                logger.WriteLine(" - OK");
            }

            // Profile output puts critical field mismatches first, and only these lines carry the
            // Comment text; the model dump writes no Comment.
            foreach (var problem in profileRes.DbFieldsDiffersCritical)
            {
                logger.WriteLine($"CRIT! {problem.DbObject} DB '{problem.DbValue}' JSON '{problem.JsonValue}' {problem.Comment}");
            }
            foreach (var problem in profileRes.DbProblemsCritical)
            {
                logger.WriteLine($"CRIT! {problem.DbObject}: '{problem.Problem}'");
            }

            foreach (var problem in profileRes.DbFieldsDiffers)
            {
                logger.WriteLine($"{problem.DbObject} DB '{problem.DbValue}' JSON '{problem.JsonValue}'");
            }
            foreach (var problem in profileRes.DbProblems)
            {
                logger.WriteLine(problem.DbObject + ": '" + problem.Problem + "'");
            }
        }
    }    
}
