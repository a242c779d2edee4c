/*
 * How command output is read: raw text, JSON, hex to ASCII text, or a condition switch.
 */
namespace Vallalin.Inventory.Data.CommandSource;

public enum CommandResultType
{
    Simple,
    Json,
    HexString,
    Switch
}
