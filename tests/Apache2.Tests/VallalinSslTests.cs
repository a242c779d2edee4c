using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Apache2;
using Xunit;

// Both test classes rewrite files under /etc/apache2 that `apachectl restart` reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Apache2.Tests;

// Runs against the Apache that .ci/run prepares: an SSL site on 127.0.0.1:443 that Includes
// /etc/apache2/vallalin-ssl.conf, and /etc/ssl/vallalin/ for the installed files.
public class VallalinSslTests
{
    private const string ConfigPath = "/etc/apache2/vallalin-ssl.conf";
    private const string CertificatesPath = "/etc/ssl/vallalin/";

    [Fact]
    public async Task InstallCertificateAsync_ApacheServesInstalledCertificate()
    {
        // Source files are written here; InstallCertificateAsync copies them under
        // CertificatesPath.
        var dir = Directory.CreateTempSubdirectory("vallalin-ssl-test").FullName;
        // A random name keeps the installed files apart from any already in /etc/ssl/vallalin, and
        // the finally block deletes only these.
        var name = "test-" + Guid.NewGuid().ToString("N")[..8];
        var files = new[] { name + ".crt", name + ".key", name + "-ca.crt" };
        using var rsa = RSA.Create(2048);
        // Valid from a day ago to a day ahead, so clock skew cannot make it not yet valid; the
        // same self-signed certificate is reused as the CA file.
        using var certificate = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(Path.Combine(dir, files[0]), certificate.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, files[1]), rsa.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(dir, files[2]), certificate.ExportCertificatePem());
        // Kept so the finally block can put Apache back on the config it had.
        var original = await File.ReadAllTextAsync(ConfigPath);
        var ssl = new VallalinSsl();
        try
        {
            await ssl.InstallCertificateAsync(Path.Combine(dir, files[0]), Path.Combine(dir, files[1]), Path.Combine(dir, files[2]));

            foreach (var file in files)
                Assert.Equal(File.ReadAllText(Path.Combine(dir, file)), File.ReadAllText(CertificatesPath + file));
            Assert.Contains($"SSLCertificateKeyFile {CertificatesPath}{files[1]}", await File.ReadAllTextAsync(ConfigPath));
            Assert.Contains($"SSLCACertificateFile {CertificatesPath}{files[2]}", await File.ReadAllTextAsync(ConfigPath));
            Assert.Equal(CertificatesPath + files[0], await ssl.GetInstalledCertificatePathAsync());
            // ServedThumbprintAsync returns the last thumbprint seen, so a failure shows what
            // Apache actually served.
            Assert.Equal(certificate.Thumbprint, await ServedThumbprintAsync(certificate.Thumbprint));
        }
        finally
        {
            // Config and files go back before the restart, so Apache reloads its earlier setup;
            // the temp directory is removed last.
            await File.WriteAllTextAsync(ConfigPath, original);
            foreach (var file in files) File.Delete(CertificatesPath + file);
            ssl.RestartApache();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task InstallCertificateAsync_MissingFile_ThrowsAndLeavesConfig()
    {
        var original = await File.ReadAllTextAsync(ConfigPath);
        var missing = Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N"));

        // A missing source file surfaces as an ApplicationException wrapping the
        // FileNotFoundException, and the config must be untouched.
        var e = await Assert.ThrowsAsync<ApplicationException>(() =>
            new VallalinSsl().InstallCertificateAsync(missing + ".crt", missing + ".key", missing + "-ca.crt"));

        Assert.IsType<FileNotFoundException>(e.InnerException);
        Assert.Equal(original, await File.ReadAllTextAsync(ConfigPath));
    }

    // `apachectl restart` returns before Apache has loaded the new config, so the served
    // certificate is read again for up to ten seconds.
    private static async Task<string> ServedThumbprintAsync(string expected)
    {
        string served = null;
        // 50 tries, 200 ms apart, give the ten seconds.
        for (var i = 0; i < 50 && served != expected; i++)
        {
            if (i > 0) await Task.Delay(200);
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync("127.0.0.1", 443);
                // The callback records the SHA-1 hash, the same hex form as Thumbprint, and
                // accepts any certificate, as the test one is self-signed.
                using var stream = new SslStream(tcp.GetStream(), false, (_, c, _, _) => { served = c?.GetCertHashString(); return true; });
                await stream.AuthenticateAsClientAsync("127.0.0.1");
            }
            catch (Exception e) when (e is SocketException or IOException or AuthenticationException) { }
        }
        return served;
    }
}
