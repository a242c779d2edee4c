/*
 * Query kinds for this source, from system and drive data to any command.
 */
namespace Vallalin.Inventory.Data.NetAppSource;

public enum SourceNetAppType
{
    SYSTEM,
    DRIVES,
    DRIVE_TRAYREF_SLOT,
    DRIVE_REF,
    EVENTS,
    ANY_COMMAND
}
