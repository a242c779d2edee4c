using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Licensing;
using Vallalin.Dal.DB;
using Vallalin.Dal.Repositories.AppVersion;
using Vallalin.Dal.Repositories.Host;
using Vallalin.SharedLogic.Emails;
using Vallalin.SharedLogic.Licensing;
using Vallalin.SharedLogic.ServerCertificate;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Warranty;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// SMTP, warranty, licence and server-certificate settings as the host's container wires them.
/// </summary>
[Collection(nameof(SharedLogicContainer))]
public class SettingsTests
{
    private readonly SharedLogicContainer _fixture;

    public SettingsTests(SharedLogicContainer fixture) => _fixture = fixture;

    [Fact]
    public async Task MailEngineSignsInWithThePasswordKeptWhenSmtpIsTurnedOffAndOn()
    {
        // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        // The accept is started before SMTP is configured, so the listener is already waiting when
        // the mail engine connects.
        var auth = AcceptAuth(server);
        var smtp = _fixture.Resolve<SmtpSettingsService>();
        await smtp.UpdateSettingsWithoutCheckSmtp(new SmtpSettingsModel
        {
            SenderAddress = "smd@lab.example", SenderName = "SMD", Address = "127.0.0.1",
            Port = ((IPEndPoint)server.LocalEndpoint).Port, Username = "smd", Password = "secret", EnableSmtp = true,
        });
        // SMTP is turned off and on again without a password, so the one saved above must survive
        // both calls.
        await smtp.UpdateSettings(false, 1, "127.0.0.1");
        await smtp.UpdateSettings(true, 1, "127.0.0.1");
        await _fixture.Resolve<MailService>().EnqueueEmail("admin@lab.example", "test", "body");
        _fixture.Resolve<MailEngine>().Run();
        try
        {
            // An AUTH PLAIN payload is authzid\0user\0password. The authzid is empty here, hence
            // the leading \0.
            Assert.Equal("\0smd\0secret", await auth.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally
        {
            // SMTP is turned off again so later tests in the collection send no mail to this
            // listener.
            await smtp.UpdateSettings(false, 1, "127.0.0.1");
        }
    }

    [Fact]
    public async Task WarrantySettingsNameTheWibsServerTheSynchronizerAsksAndABulkSyncLinksItsWarranties()
    {
        // The listener's prefix comes from the stored settings, so it serves exactly the address
        // the synchronizer asks for.
        var address = (await _fixture.Resolve<WarrantySettingsService>().GetAsync()).WibsAddress;
        using var wibs = new HttpListener { Prefixes = { address.ToString() } };
        wibs.Start();
        // Answers every request with the same active warranty, "Plan A".
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await wibs.GetContextAsync();
                await context.Response.OutputStream.WriteAsync("{\"isWarrantyActive\":true,\"warrantyName\":\"Plan A\"}"u8.ToArray());
                context.Response.Close();
            }
        });
        var host = await _fixture.AddHost(h => (h.IpAddress, h.SerialNumber, h.DeviceMode) = ("127.0.0.9", "123456-789", DeviceModes.SERVICE));
        // This host is not passed to SynchronizeAsync, so only the bulk SynchronizeAllAsync can
        // give it a warranty.
        var other = await _fixture.AddHost(h => (h.IpAddress, h.SerialNumber, h.DeviceMode) = ("127.0.0.9", "123456-790", DeviceModes.SERVICE));
        await _fixture.Resolve<IAppVersionRepository>().Set("5.2.0");
        var licence = await StoreLicence("wibs-" + Guid.NewGuid().ToString("N"), new()
        {
            [LicenseFeatures.LicenseId] = "wibs", [LicenseFeatures.SerialNumber] = "SN-1", [LicenseFeatures.ProductId] = "2",
            [LicenseFeatures.DeviceCount] = "1", [LicenseFeatures.SupportLevel] = "Regular",
            [LicenseFeatures.SupportExpirationDate] = "2099-01-01", [LicenseFeatures.SupportToken] = "token-1",
        });
        try
        {
            await _fixture.Resolve<IHostWarrantySynchronizer>().SynchronizeAsync(host.Id);
            await _fixture.Resolve<IHostWarrantySynchronizer>().SynchronizeAllAsync(DateTime.UtcNow);
        }
        finally
        {
            // The licence is deleted whether or not synchronization throws.
            File.Delete(licence);
        }

        Assert.Equal("Plan A", (await _fixture.Resolve<HostRepository>().FindOneWithWarranty(host.Id)).Warranty.Plan);
        // Warranty?. lets a missing warranty fail on the value rather than with a null reference.
        Assert.Equal("Plan A", (await _fixture.Resolve<HostRepository>().FindOneWithWarranty(other.Id)).Warranty?.Plan);
    }

    [Fact]
    public async Task LicenseEngineDeletesTheFileOfALicenceWithoutId()
    {
        // No features are given, so StoreLicence adds only MajorVersion and the licence has no
        // LicenseId.
        var file = await StoreLicence("no-id-" + Guid.NewGuid().ToString("N"), new());

        await _fixture.Resolve<LicenseEngine>().Run();

        Assert.False(File.Exists(file));
    }

    /// <summary>
    /// The upload's check (ServerCertificateService hands the Apache ServerName to Validator) takes a
    /// subject that is only "CN=..." as that name.
    /// </summary>
    [Fact]
    public async Task ACertificateWithOnlyACnMatchesTheServerName()
    {
        using var key = RSA.Create(2048);
        // The subject holds only a CN, with no subject alternative names. NotBefore is set a day
        // back so the certificate is already valid when it is checked.
        var pem = new CertificateRequest("CN=vallalin.lab.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)).ExportCertificatePem();
        var (certificate, privateKey) = (Path.GetTempFileName(), Path.GetTempFileName());
        await File.WriteAllTextAsync(certificate, pem);
        await File.WriteAllTextAsync(privateKey, key.ExportPkcs8PrivateKeyPem());

        Assert.Empty(await new Validator().ValidateAsync(certificate, privateKey, certificate, "vallalin.lab.example"));
        File.Delete(certificate);
        File.Delete(privateKey);
    }

    private async Task<string> StoreLicence(string fileId, Dictionary<string, string> features)
    {
        // Modifies the caller's dictionary: MajorVersion is always set to "5".
        features[LicenseFeatures.MajorVersion] = "5";
        var manager = _fixture.Resolve<LicenseManager>();
        var file = LicenseStorage.GetLicenseFileFullPath(fileId);
        await manager.SaveLicenseAsync(manager.CreateLicense(features, new Dictionary<string, string>(), DateTime.UtcNow), file);
        return file;
    }

    /// <summary>One SMTP session that offers AUTH PLAIN; returns the decoded credentials it is given.</summary>
    private static async Task<string> AcceptAuth(TcpListener server)
    {
        using var client = await server.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream);
        await using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
        await writer.WriteLineAsync("220 127.0.0.1 ESMTP");
        // ReadLineAsync returns null at end of stream, which ends the loop; the method then
        // returns null.
        while (await reader.ReadLineAsync() is { } line)
        {
            if (line.StartsWith("EHLO"))
                await writer.WriteLineAsync("250-127.0.0.1\r\n250 AUTH PLAIN");
            else if (line.StartsWith("AUTH PLAIN "))
                return Encoding.UTF8.GetString(Convert.FromBase64String(line[11..]));
            else
                await writer.WriteLineAsync("502 not here");
        }

        return null;
    }
}
