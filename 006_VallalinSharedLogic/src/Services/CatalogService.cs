/*
 * Manages catalogs, a tree rooted at RootCatalog.Id in which each node holds hosts as Objects and
 * child catalogs. Get, Create, Update and Delete go through the repository and map entities to
 * CatalogModel using the user's OBAC permissions. Each write then publishes a catalog-change
 * notification. GetProcessedHostTree walks the whole tree recursively, attaching each node's
 * effective permission and its processed host list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Catalog;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Catalog;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Permissions;
using Selrelio.OBAC.Core.Config;

namespace Vallalin.SharedLogic.Services;

public class CatalogService
{
    private readonly ICatalogRepository _catalogRepository;
    private readonly HostService _hostService;
    private readonly CacheInvalidationInitiatorService _cacheInvalidationInitiatorService;
    private readonly IObacConfiguration _obacConfiguration;

    public CatalogService(ICatalogRepository catalogRepository, HostService hostService, CacheInvalidationInitiatorService cacheInvalidationInitiatorService, IObacConfiguration obacConfiguration)
    {
        _catalogRepository = catalogRepository;
        _hostService = hostService;
        _cacheInvalidationInitiatorService = cacheInvalidationInitiatorService;
        _obacConfiguration = obacConfiguration;
    }

    /// <summary>
    /// A missing catalog becomes VallalinNotFoundException here; callers never receive null.
    /// </summary>
    public async Task<CatalogModel> Get(int catalogId, UserModel user)
    {
        var entity = await _catalogRepository.Get(catalogId).ConfigureAwait(false);
        if (entity != null)
        {
            return await entity.ToModel(user, _obacConfiguration).ConfigureAwait(false);
        }

        throw new VallalinNotFoundException($"Catalog with id {catalogId} not found");
    }

    /// <summary>
    /// Same lookup and not-found rule as Get, but returns the raw entity without permission
    /// mapping.
    /// </summary>
    public async Task<CatalogEntity> GetAsEntity(int catalogId)
    {
        var entity = await _catalogRepository.Get(catalogId).ConfigureAwait(false);
        if (entity != null)
        {
            return entity;
        }

        throw new VallalinNotFoundException($"Catalog with id {catalogId} not found");
    }

    /// <summary>
    /// The model is converted to an entity with the repository at hand before Create. The
    /// notification carries catalog.Id from the incoming model, not the id of the created entity.
    /// </summary>
    public async Task<CatalogModel> Create(CatalogModel catalog, UserModel user)
    {
        var entity = await _catalogRepository.Create(await catalog.ToEntity(_catalogRepository)
            .ConfigureAwait(false));
        _cacheInvalidationInitiatorService.NotifyCatalogChanged(catalog.Id);
        return await entity.ToModel(user, _obacConfiguration).ConfigureAwait(false);
    }

    /// <summary>
    /// The notification goes out only after the repository update completes; if Update throws,
    /// nothing is published.
    /// </summary>
    public async Task<CatalogModel> Update(CatalogModel catalog, UserModel user)
    {
        var updated = await _catalogRepository.Update(await catalog.ToEntity(_catalogRepository)
            .ConfigureAwait(false)).ConfigureAwait(false);
        _cacheInvalidationInitiatorService.NotifyCatalogChanged(catalog.Id);
        return await updated.ToModel(user, _obacConfiguration).ConfigureAwait(false);
    }

    /// <summary>
    /// For callers that already hold an entity: no model conversion and no permission mapping, only
    /// the update and the notification.
    /// </summary>
    public async Task Update(CatalogEntity catalog)
    {
        await _catalogRepository.Update(catalog).ConfigureAwait(false);
        _cacheInvalidationInitiatorService.NotifyCatalogChanged(catalog.Id);
    }

    /// <summary>
    /// The entity returned by the repository's Delete is mapped after the notification, so the
    /// caller gets the deleted catalog's model.
    /// </summary>
    public async Task<CatalogModel> Delete(int catalogId, UserModel user)
    {
        var deleted = await _catalogRepository.Delete(catalogId).ConfigureAwait(false);
        _cacheInvalidationInitiatorService.NotifyCatalogChanged(catalogId);
        return await deleted.ToModel(user, _obacConfiguration).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts from the fixed root id, so the result holds every catalog as nested CatalogTreeModel
    /// nodes.
    /// </summary>
    public async Task<CatalogTreeModel> GetProcessedHostTree(UserModel user)
    {
        var rootEntity = await _catalogRepository.Get(RootCatalog.Id).ConfigureAwait(false);
        return await ProcessCatalog(rootEntity, user).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one node and then recurses depth-first into its children. Each node costs one
    /// permission lookup, plus one HostService call when it holds hosts.
    /// </summary>
    private async Task<CatalogTreeModel> ProcessCatalog(CatalogEntity node, UserModel user) 
    {
        // Hosts are fetched only when the node has Objects; an empty catalog gets an empty list
        // without calling HostService. The ids go in as a HashSet, so duplicates collapse.
        var result = new CatalogTreeModel()
        {
            Id = node.Id,
            ParentId = node.Parent?.Id,
            Permission = await _obacConfiguration.GetEffectiveVallalinPermission(user.Id, node).ConfigureAwait(false),
            Name = node.Name,
            Hosts = (node.Objects.Any()
                ? (await _hostService.GetProcessedHostList(node.Objects.Select(x => x.Id).ToHashSet(),
                    false,
                    user,
                    false,
                    false,
                    false,
                    false,
                    false).ConfigureAwait(false)).ToList()
                : new List<Common.ApiModels.Host.HostGuiModel>()),
            Catalogs = new()
        };

        
        // Children are processed and added in ascending Id order, one await at a time. Children 7,
        // 3 and 5, for example, appear as 3, 5, 7.
        foreach (var child in node.Children.OrderBy(x => x.Id))
        {
            var processedChild = await ProcessCatalog(child, user).ConfigureAwait(false);
            if (processedChild == null)
            {
                continue;
            }
            
            result.Catalogs.Add(processedChild);
        }

        return result;
    }
}
