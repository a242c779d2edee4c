using Microsoft.EntityFrameworkCore;
using Selrelio.OBAC.Core.Settings;

namespace Selrelio.OBAC.EFCore.PgSql
{
    /// <summary>
    /// Contexts on the PostgreSQL database named by ObacConfig's store connection string.
    /// </summary>
    public class PgSqlObacContextFactory : IObacDbContextFactory
    {
        private readonly DbContextOptions<ObacDbContext> _options;

        public PgSqlObacContextFactory(ObacConfig config)
        {
            _options = new DbContextOptionsBuilder<ObacDbContext>()
                .UseNpgsql(config.Configuration.Store.Connection).Options;
        }

        public ObacDbContext CreateDbContext()
        {
            return new ObacDbContext(_options);
        }
    }
}
