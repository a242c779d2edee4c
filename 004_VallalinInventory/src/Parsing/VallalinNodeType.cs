/*
 * Parsed node kinds: NonVallalin, object and list blocks, variables, actions, remote management.
 */
namespace Vallalin.Inventory.Parsing;

public enum VallalinNodeType
{
    NonVallalin,
    ObjectBlock,
    ListBlock,
    Variable,
    Action,
    RemoteManagement
}
