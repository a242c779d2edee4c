/*
 * Describes a group type by integer id, name and description.
 */
namespace Vallalin.Common.ApiModels
{
    public class GroupTypeModel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }
}
