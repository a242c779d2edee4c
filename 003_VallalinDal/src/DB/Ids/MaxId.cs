/*
 * Carries the highest known id for each of four record kinds (model, profile, block and variable),
 * as MaxIdProvider fills them.
 */
namespace Vallalin.Dal.DB.Ids;

public class MaxId
{
    public MaxId(long modelId, long profileId, long blockId, long variableId)
    {
        ModelId = modelId;
        ProfileId = profileId;
        BlockId = blockId;
        VariableId = variableId;
    }

    public long ModelId { get; set; }
    public long ProfileId { get; set; }
    public long BlockId { get; set; }
    public long VariableId { get; set; }
}
