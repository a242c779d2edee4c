/*
 * Gives a model its global unique id, which is simply its Name.
 */
namespace Vallalin.Common.Profile
{
    public static class ModelInfoExtensions
    {
        public static string GetModelGlobalUniqueId(this ModelInfo model)
        {
            return model.Name;
        }
    }
}
