using Autofac;
using Selrelio.OBAC.Core;
using Selrelio.OBAC.Core.Config;
using Selrelio.OBAC.Core.Hierarchy;
using Selrelio.OBAC.Core.Settings;
using Selrelio.OBAC.EFCore.PgSql.Autofac;
using Vallalin.Common.Obac;
using Xunit;

namespace Selrelio.OBAC.Tests;

/// <summary>
/// IObacService as PgSqlObacModule registers it, on the schema Vallalin.Dal migrates, with the
/// object types and permissions the product grants.
/// </summary>
public class ObacServiceTests : IClassFixture<ObacDatabase>
{
    private static readonly Guid Operator = ObacPermissions.PermissionDeviceOperator;
    private static readonly Guid Admin = ObacPermissions.PermissionDeviceAdmin;

    /// <summary>
    /// Children and Objects are new empty lists on each read; these tests describe the hierarchy
    /// only through Parent and Host.Catalog.
    /// </summary>
    private record Catalog(int Id, ICatalog Parent = null, bool InheritParentPermissions = true) : ICatalog
    {
        public Guid Type => ObacTypes.Catalog;
        public IList<ICatalog> Children => new List<ICatalog>();
        public IList<IObject> Objects => new List<IObject>();
    }

    private record Host(int Id, ICatalog Catalog, bool InheritCatalogPermissions = true) : IObject
    {
        public Guid Type => ObacTypes.Host;
    }

    private readonly IObacConfiguration _obac;

    /// <summary>
    /// xUnit builds this class once per test, so each test gets its own container, but all share
    /// one database; hence each test uses its own user and object ids.
    /// </summary>
    public ObacServiceTests(ObacDatabase database)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule(new PgSqlObacModule());
        builder.RegisterInstance(new ObacConfig
        {
            Configuration = new ObacConfiguration
                { Store = new ObacStoreTypeConfiguration { Connection = database.ConnectionString } }
        });
        _obac = builder.Build().Resolve<IObacService>().LoadConfiguration();
    }

    [Fact]
    public async Task GrantOnCatalog_IsInheritedByHostInside_OnlyForThatUser()
    {
        await _obac.EnsureUser(1, "user 1");
        await _obac.EnsureUser(2, "user 2");
        var catalog = new Catalog(10);
        await _obac.GivePermissionToUser(1, catalog, Operator);

        var host = new Host(100, catalog);
        Assert.True(await _obac.HasPermission(1, host, Operator));
        // User 2 has no grant on the catalog or the host.
        Assert.False(await _obac.HasPermission(2, host, Operator));
        // Operator is granted, and that does not imply Admin.
        Assert.False(await _obac.HasPermission(1, host, Admin));
    }

    [Fact]
    public async Task InheritanceStopsAtCatalogOrHostThatDoesNotInherit()
    {
        await _obac.EnsureUser(3, "user 3");
        var parent = new Catalog(20);
        await _obac.GivePermissionToUser(3, parent, Admin);

        var child = new Catalog(21, parent);
        var closedChild = new Catalog(22, parent, InheritParentPermissions: false);
        // The grant on catalog 20 reaches the host through 23, then 21, then 20.
        Assert.True(await _obac.HasPermission(3, new Host(200, new Catalog(23, child)), Admin));
        // Catalog 22 does not inherit, so the parent's grant stops there.
        Assert.False(await _obac.HasPermission(3, new Host(201, closedChild), Admin));
        // The host itself does not inherit, although its catalog does.
        Assert.False(await _obac.HasPermission(3, new Host(202, child, InheritCatalogPermissions: false), Admin));
    }

    [Fact]
    public async Task ReplaceAndRevoke_ChangeTheDirectPermissionsSeenAfterwards()
    {
        await _obac.EnsureUser(4, "user 4");
        var host = new Host(300, new Catalog(30));
        await _obac.GivePermissionToUser(4, host, Operator);
        Assert.Equal(new[] { Operator }, (await _obac.GetDirectPermissions(host)).Single(p => p.UserId == 4).Permissions);

        await _obac.ReplacePermissionToUser(4, host, Admin);
        // Replace leaves only Admin, not Admin alongside Operator.
        Assert.Equal(new[] { Admin }, (await _obac.GetDirectPermissions(host)).Single(p => p.UserId == 4).Permissions);

        await _obac.RevokePermission(4, host, Admin);
        // With its only permission revoked, user 4 has no direct row at all.
        Assert.Empty(await _obac.GetDirectPermissions(host));
        Assert.False(await _obac.HasPermission(4, host, Admin));
    }

    [Fact]
    public async Task GrantOnUnregisteredObjectType_Throws()
    {
        await _obac.EnsureUser(5, "user 5");
        // A fresh Guid as object type is never registered; 1 is the object id.
        await Assert.ThrowsAsync<ObacException>(() => _obac.GivePermissionToUser(5, Guid.NewGuid(), Operator, 1));
    }
}
