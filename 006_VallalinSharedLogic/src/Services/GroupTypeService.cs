/*
 * Returns all group types as API models by loading every group-type entity and mapping each
 * through ToModel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.GroupType;

namespace Vallalin.SharedLogic.Services;

public class GroupTypeService
{
    private readonly GroupTypeRepository _repository;

    public GroupTypeService(GroupTypeRepository repository)
    {
        _repository = repository;
    }

    public async Task<IEnumerable<GroupTypeModel>> GetAll()
    {
        var entities = await _repository.GetAll().ConfigureAwait(false);

        // Select is lazy, so the mapping runs when the caller enumerates the result.
        return entities.Select(x => x.ToModel());
    }
}
