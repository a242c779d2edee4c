using Vallalin.Common.Exceptions;
using Vallalin.Common.Licensing;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.AppVersion;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.Host;
using Vallalin.SharedLogic.Services;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// The device cap: a host goes to MONITORING only while the hosts already monitored stay below the
/// sum of the device counts of the valid licences. The licences are made through the product's
/// LicenseManager (its own key pair per licence) and stored in the licence folder.
/// </summary>
[Collection(nameof(SharedLogicContainer))]
public class LicenceCapTests
{
    private readonly SharedLogicContainer _fixture;

    public LicenceCapTests(SharedLogicContainer fixture) => _fixture = fixture;

    [Fact]
    public async Task MonitoringIsRefusedBeyondTheLicensedDeviceCount()
    {
        var (modelId, profileId, hostType) = await _fixture.ImportModel();
        await _fixture.Resolve<IAppVersionRepository>().Set("5.2.0");
        var first = await AddServiceHost(modelId, profileId, hostType);
        var second = await AddServiceHost(modelId, profileId, hostType);
        var hostService = _fixture.Resolve<HostService>();

        // No licence is stored yet, so the cap is zero and even the first host is refused.
        await Assert.ThrowsAsync<VallalinBadRequestException>(() => hostService.SetDeviceMode(first, DeviceModes.MONITORING));

        // cap-1 allows one device. cap-expired claims ten, but its expiration date is past, so the
        // cap stays at 1. The files are deleted in finally because the whole collection shares the
        // licence folder.
        var files = new[] { await Store("cap-1", "1"), await Store("cap-expired", "10", "2020-01-01") };
        try
        {
            await hostService.SetDeviceMode(first, DeviceModes.MONITORING);
            Assert.Equal(DeviceModes.MONITORING, (await _fixture.Resolve<HostRepository>().FindOne(first.Id)).DeviceMode);

            // Refused because the one host already monitored reaches the cap of 1.
            await Assert.ThrowsAsync<VallalinBadRequestException>(() => hostService.SetDeviceMode(second, DeviceModes.MONITORING));
        }
        finally
        {
            foreach (var file in files)
                File.Delete(file);
        }
    }

    private async Task<HostEntity> AddServiceHost(int modelId, int profileId, HostTypeEntity hostType)
    {
        // Both hosts start in SERVICE mode, outside the count of monitored hosts, and share one
        // address. Only their names and GUIDs differ.
        var host = new HostEntity
        {
            IpAddress = "127.0.0.9",
            Name = "cap-" + Guid.NewGuid().ToString("N")[..8],
            DeviceMode = DeviceModes.SERVICE,
            Model = await _fixture.Resolve<DeviceModelRepository>().FindOne(modelId),
            HostType = hostType,
            ProfileId = profileId,
            Guid = Guid.NewGuid(),
        };
        await _fixture.Resolve<HostRepository>().Save(host);
        return host;
    }

    private async Task<string> Store(string id, string deviceCount, string expirationDate = null)
    {
        var features = new Dictionary<string, string>
        {
            [LicenseFeatures.LicenseId] = id,
            [LicenseFeatures.SerialNumber] = "SN-1",
            [LicenseFeatures.ProductId] = "2",
            [LicenseFeatures.MajorVersion] = "5",
            [LicenseFeatures.DeviceCount] = deviceCount,
            [LicenseFeatures.SupportLevel] = "Regular",
            [LicenseFeatures.SupportExpirationDate] = "2099-01-01",
        };
        // ExpirationDate is added only when one is given, so only the licence passed a date has
        // it.
        if (expirationDate != null)
            features[LicenseFeatures.ExpirationDate] = expirationDate;
        var manager = _fixture.Resolve<LicenseManager>();
        var license = manager.CreateLicense(features, new Dictionary<string, string>(), DateTime.UtcNow);
        // The file path comes from the licence id, so each licence gets its own file.
        var file = LicenseStorage.GetLicenseFileFullPath(license.Id);
        await manager.SaveLicenseAsync(license, file);
        return file;
    }
}
