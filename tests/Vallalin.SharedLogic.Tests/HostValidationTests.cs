using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.HostValidation;
using Xunit;

namespace Vallalin.SharedLogic.Tests;

/// <summary>
/// A host to be added goes through the validation steps (ping, data collection, IP uniqueness,
/// model and profile checks, rack) against the stub files of its address.
/// </summary>
[Collection(nameof(SharedLogicContainer))]
public class HostValidationTests
{
    private readonly SharedLogicContainer _fixture;

    public HostValidationTests(SharedLogicContainer fixture) => _fixture = fixture;

    [Fact]
    public async Task WarningPausesTheRunUntilItIsContinued()
    {
        var service = _fixture.Resolve<IHostValidationService>();

        var scope = await service.Validate(await Model("127.0.0.1"), new List<AddHostModel>(), HostCreateOrUpdate.Create, null);

        Assert.Equal(HostValidationStatus.InProgress, scope.Result.Status);
        Assert.Equal(new[] { "Не указана стойка или позиция устройства в стойке" }, scope.Result.Warnings);
        // A paused scope stays stored under its id until CleanupValidation removes it, even after
        // it is done.
        Assert.True(service.TryGetValidationScope(scope.Result.Id, out _));

        scope = await service.ContinueValidation(scope.Result.Id);
        Assert.True(scope.IsDone());
        Assert.Empty(scope.Result.Errors);

        service.CleanupValidation(scope.Result.Id);
        Assert.False(service.TryGetValidationScope(scope.Result.Id, out _));
    }

    [Fact]
    public async Task HostThatDoesNotAnswerPingEndsTheRunWithAnError()
    {
        var scope = await _fixture.Resolve<IHostValidationService>()
            .Validate(await Model("127.0.0.2"), new List<AddHostModel>(), HostCreateOrUpdate.Create, null);

        Assert.True(scope.IsDone());
        var error = Assert.Single(scope.Result.Errors);
        Assert.Contains("127.0.0.2 - не отвечает", error);
        Assert.Empty(scope.Result.Warnings);
    }

    private async Task<AddHostModel> Model(string ip)
    {
        // The model and profile are imported once per fixture, and later calls reuse them.
        var (modelId, profileId, _) = await _fixture.ImportModel();
        return new AddHostModel { ModelId = modelId, ProfileId = profileId, Ip = ip, Name = "validated " + ip };
    }
}
