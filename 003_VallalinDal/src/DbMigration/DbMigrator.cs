/*
 * Brings the PostgreSQL database up to date. Run first applies the SQL scripts embedded in this
 * assembly through DbUp. Then, if the JSON encryption repository asks for it, it rewrites every
 * stored model and profile JSON through the repositories and records that encryption is done.
 * Repositories come from factory delegates, so each is created only when its step runs. Encryption
 * follows the migrations, so it reads the upgraded schema.
 */
using System.Reflection;
using Vallalin.Common.Services.Config;
using DbUp;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.JsonEncryption;

namespace Vallalin.Dal.DbMigration;

public class DbMigrator
{
    private readonly DbProperties _dbProperties;
    private readonly Func<DeviceModelRepository> _getDeviceModelRepository;
    private readonly Func<DeviceProfileRepository> _getDeviceProfileRepository;
    private readonly Func<JsonEncryptionRepository> _getJsonEncryptionRepository;

    public DbMigrator(
        DbProperties dbProperties,
        Func<DeviceModelRepository> getDeviceModelRepository,
        Func<DeviceProfileRepository> getDeviceProfileRepository,
        Func<JsonEncryptionRepository> getJsonEncryptionRepository)
    {
        _dbProperties = dbProperties;
        _getDeviceModelRepository = getDeviceModelRepository;
        _getDeviceProfileRepository = getDeviceProfileRepository;
        _getJsonEncryptionRepository = getJsonEncryptionRepository;
    }

    public void Run()
    {
        ApplyMigrations();
        EncryptJsonsIfNeeded();
    }

    private void ApplyMigrations()
    {
        var connectionString = _dbProperties.ToConnectionString();
        // DbUp creates the database named in the connection string when it does not exist yet.
        EnsureDatabase
            .For.PostgresqlDatabase(connectionString);

        // All pending scripts share one transaction, $-placeholders in them are left as written,
        // and each command may run for up to 15 minutes.
        var upgrader = DeployChanges
            .To
            .PostgresqlDatabase(connectionString)
            .WithScriptsEmbeddedInAssembly(Assembly.GetExecutingAssembly())
            .WithTransaction()
            .WithVariablesDisabled()
            .LogToConsole()
            .WithExecutionTimeout(TimeSpan.FromMinutes(15))
            .Build();

        // DbUp records executed scripts in its journal table, so only scripts not yet recorded
        // run.
        if (upgrader.IsUpgradeRequired())
        {
            var result = upgrader.PerformUpgrade();
            if (!result.Successful)
            {
                // Throwing here stops Run before the encryption step.
                throw new InvalidOperationException("Database migration failed.", result.Error);
            }
        }
    }

    private void EncryptJsonsIfNeeded()
    {
        var jsonEncryptionRepository = _getJsonEncryptionRepository();
        if (jsonEncryptionRepository.ShouldEncrypt())
        {
            EncryptModelJsons();
            EncryptProfileJsons();
            // The flag is set only after both passes complete; if either throws, the next Run
            // repeats the encryption.
            jsonEncryptionRepository.MarkAsEncrypted();
        }
    }

    private void EncryptModelJsons()
    {
        var repository = _getDeviceModelRepository();
#pragma warning disable CS0618
        var deviceModels = repository.GetAll();

        foreach (var deviceModel in deviceModels)
        {
            // The stored text is read raw and written back through UpdateModelJson; blank or
            // whitespace values are skipped.
            var modelJsonstring = repository.GetModelJsonWithoutDecryption(deviceModel.Id);
            if (!string.IsNullOrWhiteSpace(modelJsonstring))
            {
                // The long id is cast to int, so model ids must fit in an int.
                repository.UpdateModelJson((int)deviceModel.Id, modelJsonstring);
            }
        }
#pragma warning restore CS0618
    }

    private void EncryptProfileJsons()
    {
        var repository = _getDeviceProfileRepository();
#pragma warning disable CS0618
        var deviceProfiles = repository.GetAll();

        foreach (var deviceProfile in deviceProfiles)
        {
            // Profiles are addressed by model id and profile id together, both for reading and for
            // writing back.
            var profileJsonstring = repository.GetProfileJsonWithoutDecryption(deviceProfile.ModelId, deviceProfile.Id);
            if (!string.IsNullOrWhiteSpace(profileJsonstring))
            {
                repository.UpdateProfileJson(deviceProfile.ModelId, deviceProfile.Id, profileJsonstring);
            }
        }
#pragma warning restore CS0618
    }
}
