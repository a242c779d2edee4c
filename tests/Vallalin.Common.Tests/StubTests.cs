using Autofac;
using Vallalin.Common;
using Vallalin.Common.Shell;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Xunit;

namespace Vallalin.Common.Tests;

public class StubTests
{
    [Fact]
    public void ShellStubsRecordedInWriteModeReplayFromTheHostFolder()
    {
        var root = Directory.CreateTempSubdirectory("stubs").FullName;
        // Environment variables are process-wide and the stub services depend on them, so they are
        // set before the container is built.
        Environment.SetEnvironmentVariable("DOZ_STUBS", root);
        Environment.SetEnvironmentVariable("DOZ_STUBS_STATE", "Write");
        var builder = new ContainerBuilder();
        builder.RegisterModule(new CommonModule());
        using var container = builder.Build();
        var host = new HostInfo { HostType = "server", Model = "M1", Hostname = "10.0.0.5" };

        var shellStubs = container.Resolve<ShellStubsService>();
        // Saved under the full path /usr/bin/ipmitool but read back below as plain ipmitool. The
        // executable's folder takes no part in the file name.
        shellStubs.SaveData("/usr/bin/ipmitool -I lanplus sdr", "Fan1 | 3000 RPM", hostInfo: host);

        // The same file torderio writes for this host and command.
        var folder = StubService.EnsureStubFolder(root, "server", "M1", "10.0.0.5", "shell");
        // Layout is root/host type/model/hostname/shell.
        Assert.Equal(Path.Combine(root, "server", "M1", "10.0.0.5", "shell"), folder);
        Assert.Equal("Fan1 | 3000 RPM", File.ReadAllText(StubService.MakeFilename(folder, "ipmitool -I lanplus sdr")));
        Assert.Equal(Path.Combine(root, "server", "M1", "10.0.0.5"), container.Resolve<StubService>().GetFolder(host));
        Assert.Equal("Fan1 | 3000 RPM", shellStubs.ReadData("ipmitool -I lanplus sdr", hostInfo: host));
        // A DOZ_STUBS_STATE of Write maps to CollectStubData.
        Assert.Equal(StubMode.CollectStubData, container.Resolve<StubService>().StubMode);
    }
}
