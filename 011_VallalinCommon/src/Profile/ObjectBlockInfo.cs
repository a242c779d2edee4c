/*
 * A variable block that adds nothing to VariableBlockBase.
 */
namespace Vallalin.Common.Profile
{
    public class ObjectBlockInfo : VariableBlockBase
    {
    }
}
