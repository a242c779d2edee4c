/*
 * Gives each kind of database operation a number; most creations are numbered below DEFAULT (1000)
 * and most deletions above it, with BLOCKS_DELETION at 180 and
 * VARIABLE_DELETE_BEFORE_POTENTIAL_CREATE at 290 below it, and model image writes highest at 2000.
 */
namespace Vallalin.Inventory.Validation.VallalinDb.Inspections;

public enum DbOperationTier
{
    FIRMWARE_CREATION = 90,
    FIRMWARE_UPDATE = 95,
    MODEL_CREATION = 100,
    PRE_PROFILE_CREATION = 140,
    PROFILE_CREATION = 150,
    PROFILE_UPDATE = 170,
    BLOCKS_DELETION = 180,
    BLOCKS_CREATION = 200,
    VARIABLE_DELETE_BEFORE_POTENTIAL_CREATE = 290,
    VARIABLE_CREATION = 300,
    OTHERS_CREATION = 400,
    DEFAULT = 1000,
    PROFILE_JSON_UPDATE = 1200,
    OTHERS_DELETION = 1400,
    VARIABLE_DELETION = 1500,
    PROFILE_DELETION = 1650,
    MODEL_DELETION = 1700,
    MODEL_IMAGES_CREATION_OR_UPDATE = 2000
}
