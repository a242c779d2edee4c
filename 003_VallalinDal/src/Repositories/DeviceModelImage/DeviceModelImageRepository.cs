/*
 * Reads, saves and bulk-deletes device model image rows through NHibernate, opening a fresh
 * session from the shared DbContext in each method so no session outlives a call. Lookups match a
 * device model id plus the image kind stored as its enum name. Writes run inside a transaction
 * that is committed before the session is disposed.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.DeviceModelImage
{
    public class DeviceModelImageRepository : IDeviceModelImageRepository
    {
        private readonly DbContext _context;

        public DeviceModelImageRepository(DbContext context)
        {
            _context = context;
        }

        public async Task<DeviceModelImageEntity> Get(long deviceModelId, DeviceImageKind kind)
        {
            using (var session = _context.OpenSession())
            {
                // The kind column is compared as text, the enum's name in "G" format;
                // SingleOrDefaultAsync yields null when no row matches and throws if two rows
                // share the same model id and kind.
                var result = await session.Query<DeviceModelImageEntity>()
                    .SingleOrDefaultAsync(x => x.DeviceModelId == deviceModelId && x.Kind == kind.ToString("G"))
                    .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<DeviceModelImageEntity?> CreateOrUpdate(DeviceModelImageEntity deviceModelImage)
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    // SaveOrUpdate chooses insert or update for the entity; the same instance
                    // passed in is returned afterwards.
                    await session.SaveOrUpdateAsync(deviceModelImage).ConfigureAwait(false);
                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
            return deviceModelImage;
        }

        public async Task DeleteAll()
        {
            using (var session = _context.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Rows are loaded and deleted one at a time inside a single transaction, so an
                    // exception before the commit leaves every row in place.
                    var images = await session.Query<DeviceModelImageEntity>()
                        .ToListAsync().ConfigureAwait(false);
                    foreach (var image in images)
                    {
                        await session.DeleteAsync(image).ConfigureAwait(false);
                    }
                    await transaction.CommitAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
