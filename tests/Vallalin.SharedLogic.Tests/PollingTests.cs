using Vallalin.Common.Ipmi;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Types;
using Vallalin.SharedLogic.Polling;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

[Collection(nameof(SharedLogicContainer))]
public class PollingTests
{
    private readonly SharedLogicContainer _fixture;

    public PollingTests(SharedLogicContainer fixture) => _fixture = fixture;

    /// <summary>
    /// The IPMI client as the Collector resolves it replays `ipmitool sensor` from the host's shell
    /// stub (named with the {IP}/{LOGIN}/{PASS} placeholders) and reads the readings, states and
    /// thresholds; readings that are not numbers are left out.
    /// </summary>
    [Fact]
    public void IpmiSensorsAreReadFromTheShellStub()
    {
        var host = new HostInfo { HostType = "server", Model = "Test server", Hostname = "127.0.0.1", Username = "admin", Password = "secret" };

        var sensors = _fixture.Resolve<IIpmiClient>().GetSensorStates(host, true, "/usr/bin/ipmitool");

        Assert.Equal(new[] { "CPU Temp", "FAN1", "PS1 Status" }, sensors.Select(s => s.Name));
        var cpu = sensors[0];
        Assert.Equal((45.0, "degrees C", IpmiSensorStatus.Ok), (cpu.Value, cpu.Scale, cpu.EventStatus));
        Assert.Equal((null, 0.0, 5.0, 85.0, 90.0, 95.0), (cpu.LowNonRecoverable, cpu.LowCritical, cpu.LowNonCritical, cpu.UpperNonCritical, cpu.UpperCritical, cpu.UpperNonRecoverable));
        Assert.Equal((IpmiSensorStatus.NonCritical, (double?)null), (sensors[1].EventStatus, sensors[1].UpperNonRecoverable));
        Assert.Equal(1.0, sensors[2].Value);
    }

    /// <summary>
    /// Presence readings are found again by name and index (and string index); a key made without
    /// a string index is the same key as one made with null.
    /// </summary>
    [Fact]
    public void PresenceConditionKeysMatchOnNameAndIndices()
    {
        var data = new Dictionary<PresenceConditionVarKey, string>(new PresenceConditionVarKeyComparer())
        {
            [new PresenceConditionVarKey("present", 1, null)] = "one",
            [new PresenceConditionVarKey("present", 2, "slot-2")] = "two",
        };

        Assert.Equal("one", data[new PresenceConditionVarKey("present", 1)]);
        Assert.Equal("two", data[new PresenceConditionVarKey("present", 2, "slot-2")]);
        Assert.False(data.ContainsKey(new PresenceConditionVarKey("present", 2)));
        Assert.False(data.ContainsKey(new PresenceConditionVarKey("Present", 1)));
    }
}
