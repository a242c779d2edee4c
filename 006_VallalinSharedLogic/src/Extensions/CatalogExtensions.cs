/*
 * Converts between catalog API models and catalog entities, and builds a catalog's display path.
 * ToEntity either loads an existing entity through the repository or builds a new one under the
 * loaded parent, then copies the name. ToModel fills the model and asks the OBAC configuration for
 * the user's effective permission on the entity. GetFullPath walks the Parent chain upward to the
 * root.
 */
using Selrelio.OBAC.Core.Config;

namespace Vallalin.SharedLogic.Extensions;

using Common.ApiModels.Catalog;
using Common.ApiModels.User;
using Common.Exceptions;
using Common.Types;
using Dal.DB.Entities;
using Dal.Repositories.Catalog;
using Permissions;
using System.Text;

public static class CatalogExtensions
{
    public static async Task<CatalogEntity> ToEntity(this CatalogModel model, ICatalogRepository catalogRepository)
    {
        // A missing ParentId, or one below RootCatalog.Id, is rejected before any repository call,
        // so updates of existing catalogs must carry a parent id too.
        if (!model.ParentId.HasValue || model.ParentId.Value < RootCatalog.Id)
        {
            throw new VallalinBadRequestException("Parent catalog is missing");
        }

        CatalogEntity entity;

        // For an existing catalog the stored entity is reused with its loaded Parent, so ParentId
        // only chooses the parent of a new catalog.
        if (model.Id > 0)
        {
            entity = await catalogRepository.Get(model.Id);
            if (entity == null)
            {
                throw new VallalinNotFoundException($"Catalog with id {model.Id} not found");
            }
        }
        else
        {
            // New catalogs start with empty Objects and Children lists.
            entity = new CatalogEntity
            {
                Parent = await catalogRepository.Get(model.ParentId.Value),
                Objects = new List<HostEntity>(),
                Children = new List<CatalogEntity>()
            };
        }

        entity.Name = model.Name;

        return entity;
    }

    public static async Task<CatalogModel> ToModel(this CatalogEntity entity, UserModel user,
        IObacConfiguration obacConfiguration)
    {
        return new CatalogModel
        {
            Id = entity.Id,
            Name = entity.Name,
            ParentId = entity.Parent?.Id,
            Permission = await obacConfiguration.GetEffectiveVallalinPermission(user.Id, entity)
        };
    }
    
    public static string GetFullPath(this CatalogEntity catalog)
    {
        // Names are pushed from the leaf upward, with a separator after each node that has a
        // parent, so popping yields the root first; for root "A" with child "B" the pushes are B,
        // separator, A, and the result is "A", separator, "B".
        var path = new Stack<string>();
        var result = new StringBuilder();
        for (var ci = catalog; ci != null; ci = ci.Parent)
        {
            path.Push(ci.Name);

            if (ci.Parent != null)
            {
                path.Push(CatalogConstants.Separator);
            }
        }

        while (path.Count > 0)
        {
            result.Append(path.Pop());
        }

        return result.ToString();
    }
}
