/*
 * Reads the stored application version entity and writes a new version string.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.AppVersion;

public interface IAppVersionRepository
{
    Task<AppVersionEntity> Get();
    Task Set(string value);
}
