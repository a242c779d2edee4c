using System.IO.Compression;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Enums;
using Vallalin.Common.Extensions;
using Vallalin.Common.FirmwareUpdate;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.AppVersion;
using Vallalin.Dal.Repositories.Host;
using Vallalin.SharedLogic.Schedule;
using Vallalin.SharedLogic.Schedule.ScheduledAction;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.FirmwareUpdate;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// Firmware updates of a host: a package of the test's own (a flash script that prints FLASHED),
/// and the start pass over updates a restart cut off.
/// </summary>
[Collection(nameof(SharedLogicContainer))]
public class FirmwareUpdateTests
{
    private const string Manifest = """
        { "smdMinVersion": "5.0.0", "modelName": "Test server", "firmwareVersion": "2.0", "firmwareDescription": "BMC 2.0", "fwType": "BMC", "created": "2025-01-01",
          "firmwareFile": "fw.bin", "updateCommand": "flash.sh {IP} {firmwareFile}",
          "resultParseRules": [ { "value": "Success", "contains": [ "FLASHED" ] }, { "value": "Fail", "defaultResult": true } ],
          "resultRules": [ { "value": "Success", "rules": [ { "parseResult": "Success" } ] }, { "value": "Fail", "defaultResult": true } ] }
        """;

    private readonly SharedLogicContainer _fixture;

    public FirmwareUpdateTests(SharedLogicContainer fixture) => _fixture = fixture;

    /// <summary>
    /// The package is flashed and the checks after it run (the test profile has no GUID variable,
    /// so they report that); the result log is attached and no working folder stays behind.
    /// </summary>
    [Fact]
    public async Task ScheduledUpdateFlashesAndAttachesItsLog()
    {
        var host = await _fixture.AddHost();
        await _fixture.Resolve<IAppVersionRepository>().Set("5.2.0");
        await _fixture.Resolve<HostService>().SetHostPollingStatus(host, HostStatus.Ok);
        var encryptor = _fixture.Resolve<IEncryptor>();
        using var package = new MemoryStream();
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in new[] { ("manifest.bin", encryptor.Encrypt(Manifest)), ("flash.sh", "#!/bin/sh\necho FLASHED\n"), ("fw.bin", "fw") })
                await using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    await writer.WriteAsync(text);
        }
        var service = _fixture.Resolve<IFirmwareUpdateService>();
        var upload = await service.UploadAndValidate(new MemoryStream(encryptor.Encrypt(package.ToArray())), "fw.dzpkg");
        Assert.True(upload.IsValid(), upload.Error);

        var scheduleFolder = Path.Combine(FirmwareUpdateRepository.FirmwareUpdateFolder, FirmwareUpdateRepository.FirmwareUpdateForScheduleFolder);
        var folders = Directory.GetDirectories(scheduleFolder);
        ScheduledActionResult result = null;
        await _fixture.Live(async () => result = await service.UpdateFirmwareFromSchedule(new ScheduleEntity { Id = 1, Name = "fw", FirmwareUpdateRef = upload.Token }, host));

        Assert.Equal(ScheduleExecutionResult.GuidCheckFailedAfterFwUpdate, result.ErrorResult);
        Assert.NotNull(result.AttachmentId);
        Assert.Equal(folders, Directory.GetDirectories(scheduleFolder));
    }

    /// <summary>
    /// An update recorded as running when the program stopped is found at the next start: marked
    /// Interrupted and its host put in service mode.
    /// </summary>
    [Fact]
    public async Task StartPassEndsAnUpdateCutOffByARestart()
    {
        var host = await _fixture.AddHost();
        var tasks = _fixture.Resolve<FirmwareUpdateTaskService>();
        await tasks.Create(host.Id, Guid.NewGuid().ToString(), "2025-01-01", "BMC", "2.0", "fw.dzpkg", "01.01.2025 10-00-00", FirmwareUpdateStatus.Unknown);

        await tasks.Run();

        Assert.Equal("Interrupted", (await tasks.GetLastFirmwareUpdate(host.Id)).Status);
        Assert.Equal(DeviceModes.SERVICE, (await _fixture.Resolve<HostRepository>().FindOne(host.Id)).DeviceMode);
    }
}
