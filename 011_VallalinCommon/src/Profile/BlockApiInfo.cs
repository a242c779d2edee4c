/*
 * Holds only the name of a parent block for a block API.
 */
namespace Vallalin.Common.Profile
{
    public class BlockApiInfo
    {
        public string ParentBlockName;
    }
}
