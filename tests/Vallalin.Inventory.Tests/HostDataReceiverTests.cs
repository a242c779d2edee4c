using Autofac;
using Newtonsoft.Json.Linq;
using Vallalin.Common.Profile;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Shell;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Enums;
using Vallalin.Inventory.Data;
using Vallalin.Inventory.Data.State.Extensions;
using Xunit;

namespace Vallalin.Inventory.Tests;

/// <summary>
/// HostDataReceiver from InventoryModule. The device runners come from SharedLogic in the programs;
/// "echo:" sources reach none of them, so they are passed as null here.
/// </summary>
public class HostDataReceiverTests
{
    /// <summary>
    /// HostId 1 on loopback; "echo:" sources never contact the host, so the address is never used.
    /// </summary>
    private static readonly HostInfo Host = new() { Hostname = "127.0.0.1", HostId = 1 };

    private static HostDataReceiver Receiver(IRestRunner rest = null)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<InventoryModule>();
        var container = builder.Build();
        // Each runner is given explicitly as a TypedParameter so Autofac passes null instead of
        // looking for a registration; only the REST runner can be replaced.
        return container.Resolve<HostDataReceiver>(
            new TypedParameter(typeof(IShellRunner), null), new TypedParameter(typeof(IIpmiClient), null),
            new TypedParameter(typeof(ISnmpRunner), null), new TypedParameter(typeof(IMellanoxXmlRunner), null),
            new TypedParameter(typeof(IMellanoxJsonRunner), null), new TypedParameter(typeof(INetAppRunner), null),
            new TypedParameter(typeof(IRestRunner), rest), new TypedParameter(typeof(INetAppFasRunner), null),
            new TypedParameter(typeof(IRedfishRunner), null), new TypedParameter(typeof(IRaidixRunner), null));
    }

    /// <summary>
    /// StubSource repeats Source, and StubMode.Disabled means the real source is the one read.
    /// </summary>
    private static Task<ReceivedData> Get(string source, string statusSource) =>
        Receiver().GetData(new VariableSource { Source = source, StubSource = source, StatusSource = statusSource }, Host, false, StubMode.Disabled);

    [Fact]
    public async Task EchoVariableIsReadAndBuildsItsInventoryState()
    {
        var serial = ProfileParserTests.Parse().WellKnownVariables["serial"];

        var data = await Receiver().GetData(serial.Source, Host, false, StubMode.Disabled);
        // The state is built from the same variable, source and data the collector would pair.
        var state = new VariableData { Var = serial, Source = serial.Source, Data = data }.ToVariableStateInfo();

        Assert.Equal("SN-0001", data.Value);
        Assert.Equal("SN-0001", state.Value);
        Assert.Equal(Nature.INVENTORY_AND_ADDITIONAL, state.Internal.Nature);
    }

    [Fact]
    public async Task StatusComesFromTheValueOrFromItsOwnSource()
    {
        // A status source of "value" reuses the value as the status, a null one gives "OK", and
        // any other source is read on its own.
        Assert.Equal("42", (await Get("echo:42", "value")).Status);
        Assert.Equal("OK", (await Get("echo:42", null)).Status);
        Assert.Equal("WARNING", (await Get("echo:42", "echo:WARNING")).Status);
    }

    private class RecordingRestRunner : IRestRunner
    {
        public string Url;

        /// <summary>
        /// Execute throws, so the test fails if the receiver takes the synchronous path.
        /// </summary>
        public JToken Execute(string hostname, string username, string password, string protocol, bool ignoreCache, string command, int hostId, string method,
            bool extendedLogging = false) => throw new NotSupportedException();

        public Task<JToken> ExecuteAsync(string hostname, string username, string password, string protocol, bool ignoreCache, string command, int hostId, string method,
            bool extendedLogging = false)
        {
            // The command argument carries the URL path from the source, recorded so the test can
            // check it.
            Url = command;
            return Task.FromResult<JToken>(JObject.Parse("{\"data\":{\"state\":\"OK\"}}"));
        }
    }

    [Fact]
    public async Task RestSourceRequestsItsUrlAndReadsItsJsonPath()
    {
        // The source is split as rest : method : path : JSONPath; $.data.state picks "OK" from the
        // canned reply.
        const string source = "rest:get:/api/v1/health/disk1:$.data.state";
        var rest = new RecordingRestRunner();

        var data = await Receiver(rest).GetData(new VariableSource { Source = source, StubSource = source }, Host, false, StubMode.Disabled);

        Assert.Equal("/api/v1/health/disk1", rest.Url);
        Assert.Equal("OK", data.Value?.ToString());
    }

    [Fact]
    public async Task UnknownSourcePrefixThrows()
    {
        // "telnet:" matches no known prefix, and the receiver throws instead of returning empty
        // data.
        await Assert.ThrowsAsync<HostDataException>(() => Get("telnet:show version", null));
    }
}
