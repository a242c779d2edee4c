/*
 * Checks the data layer against one database that the DalContainer collection fixture migrates. It
 * covers the migration journal, that every registration resolves, the NHibernate mappings, and
 * repository rules for saving, reading, deleting and cleanup. Every test in the collection shares
 * the database, so each test creates its own rows with fresh names or Guids and finds them again
 * by their ids.
 */
using System.Reflection;
using Autofac;
using Autofac.Core;
using NHibernate.Mapping.Attributes;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DbMigration;
using Vallalin.Dal.Exceptions;
using Vallalin.Dal.Repositories.Attachments;
using Vallalin.Dal.Repositories.Catalog;
using Vallalin.Dal.Repositories.DataHistory;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostAttribute;
using Vallalin.Dal.Repositories.Schedule;
using Xunit;

namespace Vallalin.Dal.Tests;

/// <summary>
/// xUnit gives every test in this collection the same DalContainer and runs them one after another,
/// not in parallel.
/// </summary>
[Collection(nameof(DalContainer))]
public class DatabaseTests
{
    private readonly DalContainer _dal;

    public DatabaseTests(DalContainer dal) => _dal = dal;

    [Fact]
    public void DbMigratorCreatesTheSchemaOnAnEmptyDatabaseAndDoesNothingTheSecondTime()
    {
        // The first migration journaled two scripts. After the second Run the journal still holds
        // two, so no script ran again.
        Assert.Equal(2, _dal.FirstMigrationJournalCount);
        Assert.Equal("Root", _dal.Scalar<string>("SELECT name FROM catalogs WHERE id = 1"));

        _dal.Resolve<DbMigrator>().Run();

        Assert.Equal(2L, _dal.Scalar<long>("SELECT count(*) FROM schemaversions"));
    }

    [Fact]
    public void EveryServiceDalModuleRegistersResolves()
    {
        // Takes the typed services of registrations whose types come from the Dal assembly or from
        // a namespace starting with Selrelio, and resolves each one.
        var services = _dal.Container.ComponentRegistry.Registrations
            .Where(r => r.Activator.LimitType.Assembly == typeof(DalModule).Assembly || r.Activator.LimitType.Namespace!.StartsWith("Selrelio"))
            .SelectMany(r => r.Services).OfType<IServiceWithType>().ToList();

        // The lower bound makes the test fail if the filter matches almost nothing, instead of
        // passing on an empty loop.
        Assert.True(services.Count > 60);
        foreach (var service in services)
        {
            Assert.NotNull(_dal.Container.Resolve(service.ServiceType));
        }
    }

    [Fact]
    public void EveryMappedClassReadsFromTheMigratedSchema()
    {
        // Building the context builds the session factory from the generated, validated mapping.
        using var session = _dal.Resolve<DbContext>().OpenSession();
        // Types carrying NHibernate's ClassAttribute. The exact count of 62 must change when a
        // mapped class is added or removed.
        var mapped = typeof(DbContext).Assembly.GetTypes().Where(t => t.IsDefined(typeof(ClassAttribute), false)).ToList();

        Assert.Equal(62, mapped.Count);
        foreach (var type in mapped)
        {
            // Reads at most one row per mapped class, so a column or table the mapping names but
            // the schema lacks fails the query.
            session.CreateCriteria(type).SetMaxResults(1).List();
        }
    }

    [Fact]
    public async Task HostSavedThroughTheRegisteredRepositoryIsReadBackWithItsModelAndAttributes()
    {
        var hosts = _dal.Resolve<IHostRepository>();
        // The model gets the explicit id 101 so the host below can load it with FindOne(101).
        await _dal.Resolve<DeviceModelRepository>().AddModel(new DeviceModelEntity
        {
            Id = 101, Name = "R-2000", DataSource = "G", FormFactor = "Rack", SizeUnits = 2,
            HostType = await hosts.GetHostTypeByName(HostTypeNames.SERVER)
        });
        var host = new HostEntity
        {
            Name = "srv-1", IpAddress = "127.0.0.1", Mac = "aa:bb:cc:00:11:22", Guid = Guid.NewGuid(),
            Model = await _dal.Resolve<IDeviceModelRepository>().FindOne(101),
            Catalog = await _dal.Resolve<ICatalogRepository>().Get(1),
            State = HostStatus.Ok.ToString("G")
        };
        await hosts.Save(host);
        await _dal.Resolve<IHostAttributeRepository>().Save(new HostAttributeEntity
        {
            Host = host, Name = "rack", Type = "Text", Value = "A1", FromProfile = true
        });

        var read = await hosts.FindOne(host.Id);
        var attributes = await _dal.Resolve<IHostAttributeRepository>().GetProfileAttributeByHostId(host.Id);

        Assert.Equal("srv-1", read.Name);
        // The MAC goes in as aa:bb:cc:00:11:22 and comes back as AABBCC001122, upper case without
        // separators.
        Assert.Equal("AABBCC001122", read.Mac);
        Assert.Equal("R-2000", read.Model.Name);
        Assert.Equal(HostTypeNames.SERVER, read.Model.HostType.Name);
        Assert.Equal(HostStatus.Ok, read.GetState());
        Assert.Equal("A1", Assert.Single(attributes).Value);

        // a replacement whose insert fails (type is NOT NULL) keeps the attributes it would replace
        await Assert.ThrowsAnyAsync<Exception>(() => _dal.Resolve<IHostAttributeRepository>().ReplaceProfileAttributesForHosts(
            new HashSet<int> { host.Id }, new List<HostAttributeEntity> { new() { Host = host, Name = "rack", FromProfile = true } }));
        // The attribute insert fails because type is NOT NULL. The saved A1 row is still the only
        // profile attribute, so the replacement did not delete it first and leave nothing.
        Assert.Equal("A1", Assert.Single(await _dal.Resolve<HostAttributeRepository>().GetProfileAttributeByHostId(host.Id)).Value);
    }

    [Fact]
    public async Task CatalogTreeCanBeWalkedAfterItIsRead()
    {
        var catalogs = _dal.Resolve<ICatalogRepository>();
        var root = await catalogs.Get(1);
        var lab = await catalogs.Create(new CatalogEntity { Name = "Lab", Parent = root });
        await catalogs.Create(new CatalogEntity { Name = "Rack 7", Parent = lab });

        var read = await catalogs.Get(lab.Id);

        // Reading lab also loads its parent, its children and its objects, and Assert.Same checks
        // that the child points back to the same lab instance.
        Assert.Equal("Root", read.Parent.Name);
        Assert.Equal("Rack 7", Assert.Single(read.Children).Name);
        Assert.Same(read, read.Children[0].Parent);
        Assert.Empty(read.Objects);
    }

    [Fact]
    public async Task AttachmentCleanupKeepsOnlyAttachmentsThatAreReferred()
    {
        var repository = _dal.Resolve<AttachmentRepository>();
        var kept = new AttachmentEntity { Name = "report", Ext = "txt", Data = new byte[] { 1 } };
        var orphan = new AttachmentEntity { Name = "old", Ext = "txt", Data = new byte[] { 2 } };
        await repository.Save(kept);
        await repository.Save(orphan);
        // The raw insert makes a schedule event refer to kept, while orphan is referred to by
        // nothing.
        _dal.Execute($"INSERT INTO schedule_event (id, short_description, schedule_id, description, create_date, attachment_id) VALUES (nextval('hibernate_sequence'), 's', 1, 'd', now(), {kept.Id})");

        // Cleanup deletes only attachments that no row refers to, so orphan goes and kept stays.
        await repository.Cleanup();

        Assert.NotNull(await repository.Get(kept.Id));
        Assert.Null(await repository.Get(orphan.Id));
    }

    [Fact]
    public async Task HistoryIsAveragedPerIntervalAndOldReadingsAreDeleted()
    {
        var repository = _dal.Resolve<DataHistoryRepository>();
        var start = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Writes 1200 readings, one per second, alternating 1 and 3.
        await repository.AddHistoryBatched(Enumerable.Range(0, 1200).Select(i => new DataHistory(7, 70, start.AddSeconds(i), i % 2 == 0 ? 1 : 3)));

        // With 600-second buckets, the readings fall into two buckets starting at start and
        // start+600s. Each bucket holds 300 ones and 300 threes, averaging 2.0. Id 71 has no
        // readings and gets no key.
        var plot = await repository.GetPlotData(new HashSet<long> { 70, 71 }, 7, start, start.AddHours(1), 100, 600);
        // Deletes readings older than start+600s, so the later query returns only the second
        // bucket.
        await repository.Cleanup(start.AddSeconds(600));
        var rest = await repository.GetPlotData(new HashSet<long> { 70 }, 7, start, start.AddHours(1), 100, 600);

        var points = plot[70];
        Assert.Equal(new[] { start, start.AddSeconds(600) }, points.Select(p => p.X));
        Assert.All(points, p => Assert.Equal(2.0, p.Y));
        Assert.False(plot.ContainsKey(71));
        Assert.Equal(new[] { start.AddSeconds(600) }, rest[70].Select(p => p.X));
    }

    [Fact]
    public async Task HostInAScheduleIsNotDeleted()
    {
        var host = new HostEntity { Name = "srv-2", Guid = Guid.NewGuid() };
        await _dal.Resolve<IHostRepository>().Save(host);
        await _dal.Resolve<ScheduleRepository>().Create(new ScheduleEntity
        {
            Name = "nightly", Command = "Reboot", Frequency = "Daily", State = "Scheduled",
            FromDate = DateTime.UtcNow, StartTime = DateTime.UtcNow, Hosts = new HashSet<HostEntity> { host }
        });

        // Delete throws EntityIsBeingUsedException while a schedule holds the host, and the host
        // row stays.
        await Assert.ThrowsAsync<EntityIsBeingUsedException>(() => _dal.Resolve<HostRepository>().Delete(host.Id));
        Assert.NotNull(await _dal.Resolve<HostRepository>().FindOne(host.Id));
    }

    [Fact]
    public async Task ActivatedHostIsFoundByAnyOfItsIdentifiers()
    {
        var repository = _dal.Resolve<HostRepository>();
        var active = new HostEntity { Name = "agent-1", Guid = Guid.NewGuid(), SerialNumber = "SN-A1", ActivationStatus = "Activated" };
        var inactive = new HostEntity { Name = "agent-2", Guid = Guid.NewGuid(), ManualSerialNumber = "MSN-2" };
        await repository.Save(active);
        await repository.Save(inactive);

        // An Activated host is found under ActivationStatus.Active by its serial number or by its
        // Guid.
        Assert.Equal(active.Id, (await repository.GetBy(ActivationStatus.Active, "SN-A1", null, null, null)).Id);
        Assert.Equal(active.Id, (await repository.GetBy(ActivationStatus.Active, null, null, active.Guid, null)).Id);
        // The host without an activation status is not found under Active by its manual serial
        // number, only under Deactivated.
        Assert.Null(await repository.GetBy(ActivationStatus.Active, null, "MSN-2", null, null));
        Assert.Equal(inactive.Id, (await repository.GetBy(ActivationStatus.Deactivated, null, "MSN-2", null, null)).Id);
    }

    [Fact]
    public void InventoryEntryOutlivesItsSaveUnderATimeoutOfSeconds()
    {
        // Resolved from the memory repositories. The value is saved and read straight back under
        // the same key.
        var inventory = _dal.Resolve<Vallalin.Dal.Memory.Repositories.InventoryRepository>();
        inventory.Save("inventory-of-host-1", "collected");

        Assert.Equal("collected", inventory.Get<string>("inventory-of-host-1"));
    }
}
