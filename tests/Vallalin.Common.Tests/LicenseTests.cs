using Autofac;
using Standard.Licensing;
using Standard.Licensing.Security.Cryptography;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Licensing;
using Vallalin.Common.ServiceInterfaces;
using Xunit;

namespace Vallalin.Common.Tests;

/// <summary>
/// The product's licence rules, checked on licences the tests sign with their own key pair
/// (through the Standard.Licensing replacement), stored with the product's licence encryptor and
/// read back through LicenseManager as the shared logic registers it.
/// </summary>
public class LicenseTests : IDisposable
{
    private readonly IContainer _container;
    private readonly LicenseManager _manager;
    /// <summary>
    /// Each Load writes a new encrypted file here under a fresh GUID name, so tests never read one
    /// another's licences.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lic").FullName;

    public LicenseTests()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule(new CommonModule());
        // Major version 5 matches the MajorVersion feature that Sign writes. Any other major is
        // reported as a version mismatch.
        builder.RegisterInstance<IVallalinVersionProvider>(new AppVersion("5.2.0"));
        builder.RegisterType<LicenseManager>().AsSelf().SingleInstance();
        _container = builder.Build();
        _manager = _container.Resolve<LicenseManager>();
    }

    public void Dispose() => _container.Dispose();

    [Fact]
    public async Task LicenceIsActivatedOnceAndCountsFromTheLicenceFolder()
    {
        var license = await Load(Sign());
        // A freshly signed licence passes only the not-activated checks until TryActivate sets its
        // activation date.
        Assert.Empty((await license.ValidateAsNotActivated()).Errors);
        Assert.NotEmpty((await license.ValidateAsActivated()).Errors);

        var activated = await _manager.TryActivate(license);
        Assert.Empty((await activated.ValidateAsActivated()).Errors);
        Assert.NotNull(activated.ActivationDate);
        // Activation happens once: an already activated licence gives null.
        Assert.Null(await _manager.TryActivate(activated));

        // This is the licence folder, not _folder. SafelyLoadLicensesAsync reads that folder, so
        // Single needs it to hold no other licence.
        var file = LicenseStorage.GetLicenseFileFullPath(activated.Id);
        await _manager.SaveLicenseAsync(activated, file);
        // The finally deletes the file even when an assertion fails, so a later run does not find
        // two licences.
        try
        {
            var stored = Assert.Single(await _manager.SafelyLoadLicensesAsync());
            Assert.Empty((await stored.ValidateAsActivated()).Errors);
            // 10 is the DeviceCount feature from Sign.
            Assert.Equal(10u, stored.ToSingleLicenseInfo().MaxDeviceCount);
        }
        finally
        {
            await _manager.DeleteLicense(file);
        }
    }

    [Fact]
    public async Task ChangedLicenceFailsTheSignatureCheck()
    {
        // Edits the text after signing: DeviceCount 10 becomes 1000, so only the signature stops
        // matching.
        var text = Sign().ToString().Replace(">10<", ">1000<");
        var errors = (await (await Load(text)).ValidateAsNotActivated()).Errors;
        Assert.Equal(new[] { "The licence signature does not match its data" }, errors);
    }

    [Fact]
    public async Task LicenceOfAnotherProductIsRejected()
    {
        var errors = (await (await Load(Sign((LicenseFeatures.ProductId, "1")))).ValidateAsNotActivated()).Errors;
        // ProductId 2 is the accepted product. The message is matched in the validator's own
        // wording.
        Assert.Contains("Product ID лицензии не подходит для СМД ARM", errors);
    }

    [Fact]
    public async Task OtherMajorVersionIsAVersionMismatchOnly()
    {
        var result = await (await Load(Sign((LicenseFeatures.MajorVersion, "4")))).ValidateAsNotActivated();
        Assert.Single(result.Errors);
        // ErrorsExceptVersionMatching drops the version mismatch, so a major of 4 against 5.2.0
        // leaves no other error.
        Assert.Empty(result.ErrorsExceptVersionMatching);
    }

    [Fact]
    public async Task ExpiredLicenceIsInvalid()
    {
        var errors = (await (await Load(Sign((LicenseFeatures.ExpirationDate, "2020-01-01")))).ValidateAsNotActivated()).Errors;
        Assert.Equal(new[] { "Время действия лицензии истекло" }, errors);
    }

    /// <summary>
    /// Builds a licence valid for product 2, major 5 and ten devices; each change replaces one
    /// feature by key. A new key pair is made per call, and the licence carries the public key that
    /// matches its signature.
    /// </summary>
    private static License Sign(params (string Key, string Value)[] changes)
    {
        var features = new Dictionary<string, string>
        {
            [LicenseFeatures.LicenseId] = "test-licence",
            [LicenseFeatures.SerialNumber] = "SN-1, SN-2",
            [LicenseFeatures.ProductId] = "2",
            [LicenseFeatures.MajorVersion] = "5",
            [LicenseFeatures.DeviceCount] = "10",
            [LicenseFeatures.SupportLevel] = "Regular",
            [LicenseFeatures.SupportExpirationDate] = "2099-01-01",
        };
        foreach (var (key, value) in changes)
            features[key] = value;
        var keys = new KeyGenerator().GenerateKeyPair();
        // The same passphrase encrypts the private key and unlocks it for signing.
        return License.New().As(LicenseType.Standard).WithProductFeatures(features)
            .WithAdditionalAttributes(new Dictionary<string, string> { [LicenseAttributes.LicensePublicKey] = keys.ToPublicKeyString() })
            .CreateAndSignWithPrivateKey(keys.ToEncryptedPrivateKeyString("test pass"), "test pass");
    }

    private Task<ILicense> Load(License license) => Load(license.ToString());

    private Task<ILicense> Load(string text)
    {
        var path = Path.Combine(_folder, Guid.NewGuid() + ".lic");
        // Stored encrypted with the product's licence encryptor, the form LoadLicenseAsync reads.
        File.WriteAllText(path, _container.Resolve<ILicenseEncryptor>().Encrypt(text));
        return _manager.LoadLicenseAsync(path);
    }

    /// <summary>Stands in for the shared logic's provider, which reads the version from the database.</summary>
    private class AppVersion(string version) : IVallalinVersionProvider
    {
        public Task<Version> GetVersion() => Task.FromResult(Version.Parse(version));

        public Task<string> GetRawVersion() => Task.FromResult(version);

        public string GetNewVersion() => null;
    }
}
