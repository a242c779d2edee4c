using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Vallalin.Common.ApiModels.Host.BiosSettings;
using Vallalin.Common.Extensions;
using Vallalin.Common.Licensing;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.AppVersion;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.LicenseAgentEntity;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.Services;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// The agent services as SharedLogicModule registers them, against a stand-in for the host agent on
/// 127.0.0.1 (the host's name, which the default agent settings address). LicenseAgentService
/// activates the licence seat of a host.
/// </summary>
[Collection(nameof(SharedLogicContainer))]
public class AgentServiceTests
{
    private readonly SharedLogicContainer _fixture;

    public AgentServiceTests(SharedLogicContainer fixture) => _fixture = fixture;

    [Fact]
    public async Task ConnectionIsCheckedWithTheAgent()
    {
        // Disposal stops the listener and removes the certificate; port 5115 is fixed, so only one
        // AgentStandIn can run at a time.
        using var agent = new AgentStandIn(("GET /check_connection", "OK"));
        Assert.True(await _fixture.Resolve<AgentService>().CheckConnection(await AddHost()));
    }

    [Fact]
    public async Task ProcessesAreReadFromTheAgent()
    {
        // The request key includes the query string, because the full request target is matched.
        using var agent = new AgentStandIn(("GET /get_metrics?type=processes", "{\"Processes\":{\"Items\":[{\"Pid\":42,\"Name\":\"sshd\"}]}}"));
        var processes = await _fixture.Resolve<AgentService>().GetProcesses(await AddHost());
        Assert.Equal((42, "sshd"), processes.Processes.Items.Select(p => (p.Pid, p.Name)).Single());
    }

    [Fact]
    public async Task BiosSettingsAreReadFromTheAgent()
    {
        using var agent = new AgentStandIn(("GET /bios_settings", "[{\"Name\":\"Boot mode\",\"Token\":\"BootMode\",\"Selected\":1}]"));
        var settings = await _fixture.Resolve<HostBiosSettingsService>().Get((await AddHost()).Id);
        Assert.Equal(("BootMode", 1), settings.Select(s => (s.Token, s.Selected.Value)).Single());
    }

    [Fact]
    public async Task BiosSettingsUpdateIsSentAndRecordedAsHostEvent()
    {
        using var agent = new AgentStandIn(("POST /bios_settings", "{\"Results\":[{\"Token\":\"BootMode\",\"StatusCode\":200}]}"));
        var host = await AddHost();
        var update = new HostBiosSettingsUpdateModel { Settings = new() { new HostBiosSettingsModel { Token = "BootMode", Selected = 2 } } };
        // The last two arguments become the event's initiator details; 7 is checked below.
        Assert.True((await _fixture.Resolve<HostBiosSettingsService>().Update(host.Id, update, "127.0.0.1", 7)).IsOk());
        // The body the service sent is decoded back to check that the selected value 2 reached the
        // agent.
        Assert.Equal(2, JsonConvert.DeserializeObject<HostBiosSettingsUpdateModel>(agent.Bodies.Single()).Settings.Single().Selected);
        // The update writes exactly one host event for the host, carrying the initiator id.
        Assert.Equal(7, (await _fixture.Resolve<HostEventWriteRepository>().GetEventsByHostId(host.Id)).Single().InitiatorId);
    }

    [Fact]
    public async Task LicensedSeatIsActivatedForItsHost()
    {
        // The app version's major part, 5, matches the licence's MajorVersion.
        await _fixture.Resolve<IAppVersionRepository>().Set("5.2.0");
        // A fresh serial per run keeps seats from earlier runs from matching.
        var serial = "SN-" + Guid.NewGuid().ToString("N")[..8];
        var manager = _fixture.Resolve<LicenseManager>();
        var license = manager.CreateLicense(new Dictionary<string, string>
        {
            [LicenseFeatures.LicenseId] = "agents", [LicenseFeatures.SerialNumber] = "SN-1", [LicenseFeatures.ProductId] = "2",
            [LicenseFeatures.MajorVersion] = "5", [LicenseFeatures.DeviceCount] = "1", [LicenseFeatures.SupportLevel] = "Regular",
            [LicenseFeatures.SupportExpirationDate] = "2099-01-01",
            [LicenseFeatures.Agents] = JsonConvert.SerializeObject(new[] { new LicenseAgent { SerialNumber = serial, Uid = Guid.NewGuid() } }),
        }, new Dictionary<string, string>());
        var service = _fixture.Resolve<LicenseAgentService>();
        // After activation, updating the licence agents must return an empty result.
        Assert.Empty(await service.UpdateLicenseAgents(await manager.TryActivate(license), 1));
        var seat = new LicenseAgentIdentification { SerialNumber = serial };
        // The seat exists but is not active until a host with its serial is activated.
        Assert.False((await _fixture.Resolve<ILicenseAgentRepository>().GetByIdentificator(seat)).IsActivated);

        var host = await AddHost();
        // The serial is set after the host is saved; TryActivateHost finds the seat from the host
        // object passed in.
        host.SerialNumber = serial;
        Assert.True(await service.TryActivateHost(host));
        Assert.True((await _fixture.Resolve<ILicenseAgentRepository>().GetByIdentificator(seat)).IsActivated);
    }

    private async Task<HostEntity> AddHost()
    {
        var (_, profileId, hostType) = await _fixture.ImportModel();
        var host = new HostEntity { IpAddress = "127.0.0.8", Name = "127.0.0.1", Guid = Guid.NewGuid(), HostType = hostType, ProfileId = profileId };
        await _fixture.Resolve<HostRepository>().Save(host);
        return host;
    }

    /// <summary>
    /// Stand-in for the host agent: HTTPS on 127.0.0.1:5115 (the port the agent clients name) with a
    /// self-signed certificate, trusted in the user's root store while it runs. It answers each
    /// "METHOD path" it is given, one request per connection, and keeps the request bodies.
    /// </summary>
    private sealed class AgentStandIn : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 5115);
        private readonly X509Certificate2 _certificate;
        private readonly Dictionary<string, string> _replies;

        public List<string> Bodies { get; } = new();

        public AgentStandIn(params (string Request, string Reply)[] replies)
        {
            _replies = replies.ToDictionary(r => r.Request, r => r.Reply);
            // A throwaway 2048-bit key, used only for this self-signed certificate.
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            // Clients reaching an IP address match it against the certificate's subject
            // alternative names, not the CN.
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            // Valid from one day back to one day ahead, so small clock differences do not make it
            // invalid.
            _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Only the public certificate, reloaded from RawData, goes into the root store.
                store.Add(X509CertificateLoader.LoadCertificate(_certificate.RawData));
            }

            _listener.Start();
            // The serve loop runs in the background and keeps accepting until Dispose stops the
            // listener.
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                // One request per connection; the reply says Connection: close, so the client does
                // not reuse it.
                using var client = await _listener.AcceptTcpClientAsync();
                using var ssl = new SslStream(client.GetStream());
                await ssl.AuthenticateAsServerAsync(_certificate);
                var reader = new StreamReader(ssl);
                // The request line splits into method, target and protocol; the first two form the
                // reply key.
                var head = (await reader.ReadLineAsync())!.Split(' ');
                var length = 0;
                // Headers end at the first empty line; "Content-Length:" is 15 characters, so
                // [15..] leaves the number, leading space included, which int.Parse accepts.
                for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line[15..]);
                var body = new char[length];
                // Only requests with a body add to Bodies.
                if (length > 0)
                    Bodies.Add(new string(body, 0, await reader.ReadBlockAsync(body)));
                // An unlisted request gets a 404 with an empty body.
                var found = _replies.TryGetValue(head[0] + " " + head[1], out var reply);
                // Content-Length counts the UTF-8 bytes, not the characters.
                var bytes = System.Text.Encoding.UTF8.GetBytes(reply ?? "");
                await ssl.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
                await ssl.WriteAsync(bytes);
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending accept fail, which ends the serve loop.
            _listener.Stop();
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Removing the certificate undoes the root-store change made in the constructor.
            store.Remove(_certificate);
        }
    }
}
