/*
 * Drives RADIUS user and NAS management through the container RadiusModule builds, against the
 * radius database and a live FreeRADIUS. Creating a user writes a radcheck row and checks it
 * against the server. Failed creates leave no row, updates rename, SetSecret keeps one NAS row,
 * and SetAddress rewrites the site file. Tests delete the users they create and restore any server
 * setting they change.
 */
using Autofac;
using Vallalin.Radius;
using Vallalin.Radius.Dal.Repositories;
using Vallalin.Radius.Exceptions;
using Vallalin.Radius.Protocol;
using Vallalin.Radius.Services;
using Xunit;

namespace Vallalin.Radius.Tests;

/// <summary>
/// The container as the programs build it (RadiusModule), against the radius database and the
/// FreeRADIUS that .ci/run sets up on 127.0.0.1:1812; the nas secret is set once through the module.
/// </summary>
public class RadiusFixture : IDisposable
{
    public const string Secret = "vallalin-test";
    /// <summary>
    /// The address FreeRADIUS listens on by default. SetAddress tests move away from it and come
    /// back.
    /// </summary>
    public static readonly RadiusServerAddress Server = new() { Ip = "127.0.0.1", Port = 1812 };
    public IContainer Container { get; }

    public RadiusFixture()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<RadiusModule>();
        Container = builder.Build();
        // The constructor cannot await, so it blocks until the secret is stored. Every test then
        // starts with Secret on the single NAS row.
        Container.Resolve<IRadiusServerConfigurationProvider>().SetSecretAsync(Secret, CancellationToken.None).GetAwaiter().GetResult();
    }

    public void Dispose() => Container.Dispose();
}

public class RadiusModuleTests : IClassFixture<RadiusFixture>
{
    private readonly IRadiusUserProvider _users;
    private readonly IRadiusServerConfigurationProvider _server;
    private readonly IRadiusUserChecker _checker;
    private readonly IRadCheckRepository _radCheck;
    private readonly INasRepository _nas;

    public RadiusModuleTests(RadiusFixture fixture)
    {
        _users = fixture.Container.Resolve<IRadiusUserProvider>();
        _server = fixture.Container.Resolve<IRadiusServerConfigurationProvider>();
        _checker = fixture.Container.Resolve<IRadiusUserChecker>();
        _radCheck = fixture.Container.Resolve<IRadCheckRepository>();
        _nas = fixture.Container.Resolve<INasRepository>();
    }

    /// <summary>
    /// Random names and passwords keep users of different tests and runs apart in the shared
    /// database.
    /// </summary>
    private static RadiusUser NewUser() => new() { UserName = "it-" + Guid.NewGuid().ToString("N")[..12], Password = "pw-" + Guid.NewGuid().ToString("N")[..8] };

    [Fact]
    public async Task CreateUser_InsertsRadcheckRow_RadtestAcceptsItAndRejectsWrongPassword()
    {
        var user = NewUser();
        await _users.CreateUserAsync(user, RadiusFixture.Server, RadiusFixture.Secret);
        try
        {
            var row = await _radCheck.LoadByUserNameAsync(user.UserName);
            // The password is stored as a Cleartext-Password row with the := operator.
            Assert.Equal(("Cleartext-Password", ":=", user.Password), (row.Attribute, row.Op, row.Value));
            // A wrong password makes Check return false rather than throw.
            Assert.False(_checker.Check(user.UserName, "wrong", RadiusFixture.Server, RadiusFixture.Secret));
        }
        finally
        {
            await _users.DeleteUserAsync(user.UserName);
        }
    }

    [Fact]
    public async Task CreateUser_FailedCheck_RemovesRow()
    {
        var user = NewUser();
        // With a secret that does not match the NAS, the check after the insert fails.
        // CreateUserAsync throws RadiusException and leaves no radcheck row.
        await Assert.ThrowsAsync<RadiusException>(() => _users.CreateUserAsync(user, RadiusFixture.Server, "not-the-nas-secret"));
        Assert.Null(await _radCheck.LoadByUserNameAsync(user.UserName));
    }

    [Fact]
    public async Task CreateUser_ExistingName_ThrowsAndKeepsRow()
    {
        var user = NewUser();
        await _users.CreateUserAsync(user, RadiusFixture.Server, RadiusFixture.Secret);
        try
        {
            // A second create with the same name throws and leaves the first user's password as it
            // was.
            await Assert.ThrowsAsync<RadiusException>(() => _users.CreateUserAsync(new RadiusUser { UserName = user.UserName, Password = "other" }, RadiusFixture.Server, RadiusFixture.Secret));
            Assert.Equal(user.Password, (await _users.LoadUserAsync(user.UserName)).Password);
        }
        finally
        {
            await _users.DeleteUserAsync(user.UserName);
        }
    }

    [Fact]
    public async Task LoadUser_WithAFurtherCheckRow_ReadsThePasswordRow()
    {
        var user = NewUser();
        await _users.CreateUserAsync(user, RadiusFixture.Server, RadiusFixture.Secret);
        // A second radcheck row for the same user, with a different attribute, beside the password
        // row.
        var further = new Vallalin.Radius.Dal.DB.Entities.RadCheckEntity { UserName = user.UserName, Attribute = "Simultaneous-Use", Op = ":=", Value = "1" };
        await _radCheck.SaveAsync(further);
        try
        {
            Assert.Equal(user.Password, (await _users.LoadUserAsync(user.UserName)).Password);
        }
        finally
        {
            await _users.DeleteUserAsync(user.UserName);
            await _radCheck.DeleteAsync(further);
        }
    }

    [Fact]
    public async Task UpdateUser_RadtestAcceptsNewNameAndPassword_DeleteRemovesRow()
    {
        var user = NewUser();
        await _users.CreateUserAsync(user, RadiusFixture.Server, RadiusFixture.Secret);
        var renamed = NewUser();
        // The rename removes the old name's row, and the server accepts the new name and password.
        await _users.UpdateUserAsync(user.UserName, renamed);
        Assert.Null(await _radCheck.LoadByUserNameAsync(user.UserName));
        Assert.True(_checker.Check(renamed.UserName, renamed.Password, RadiusFixture.Server, RadiusFixture.Secret));

        await _users.DeleteUserAsync(renamed.UserName);
        Assert.Null(await _radCheck.LoadByUserNameAsync(renamed.UserName));
    }

    [Fact]
    public async Task SetSecret_UpsertsOneNasRow_UsedByFreeRadius()
    {
        // The secret is set to another value and then back. Both writes go to the row with short
        // name all.
        await _server.SetSecretAsync("other-secret", CancellationToken.None);
        var first = await _nas.LoadByShortNameAsync("all");
        await _server.SetSecretAsync(RadiusFixture.Secret, CancellationToken.None);

        var rows = (await _nas.GetAllAsync()).Where(n => n.ShortName == "all").ToList();
        var nas = Assert.Single(rows);
        // The row kept its id across both writes, so it was updated in place, not inserted again.
        Assert.Equal((first.Id, "*", "other", RadiusFixture.Secret), (nas.Id, nas.NasName, nas.Type, nas.Secret));
        Assert.Equal("other-secret", first.Secret);

        // Creating a user runs a check against the server, so this succeeds only if FreeRADIUS
        // uses the restored secret.
        var user = NewUser();
        await _users.CreateUserAsync(user, RadiusFixture.Server, RadiusFixture.Secret);
        await _users.DeleteUserAsync(user.UserName);
    }

    [Fact]
    public async Task SetAddress_WritesSmdSiteFromTemplate_AndFreeRadiusListensThere()
    {
        var user = NewUser();
        await _users.CreateUserAsync(user, RadiusFixture.Server, RadiusFixture.Secret);
        var moved = new RadiusServerAddress { Ip = "127.0.0.1", Port = 1822 };
        try
        {
            // Rewrites the smd site for port 1822, and the check then reaches the server there.
            // The finally block moves it back to 1812 before deleting the user.
            await _server.SetAddressAsync(moved, CancellationToken.None);
            var site = await File.ReadAllTextAsync("/etc/freeradius/3.0/sites-available/smd");
            Assert.Contains("server smd {", site);
            Assert.Contains("ipaddr = 127.0.0.1", site);
            Assert.Contains("port = 1822", site);
            Assert.True(_checker.Check(user.UserName, user.Password, moved, RadiusFixture.Secret));
        }
        finally
        {
            await _server.SetAddressAsync(RadiusFixture.Server, CancellationToken.None);
            await _users.DeleteUserAsync(user.UserName);
        }
    }
}
