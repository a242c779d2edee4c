using Newtonsoft.Json.Linq;
using Vallalin.Common.Profile;
using Vallalin.Inventory.DeviceModels.VarTransformation;
using Xunit;

namespace Vallalin.Inventory.Tests;

/// <summary>
/// "expr" transformations as the profile declares them and the collector applies them to a value.
/// </summary>
public class ExprTransformationTests
{
    /// <summary>
    /// Value and OriginValue start equal, so a test can tell which one the transform rewrote;
    /// Transform returns a ValueTask, hence AsTask().Result.
    /// </summary>
    private static ReceivedData Apply(ISourceTransform transform, object value) =>
        transform.Transform(new ReceivedData { Value = value, OriginValue = value }, new TransformContext { Mode = TransformMode.Value }).AsTask().Result;

    [Fact]
    public void ProfileExpressionTransformsTheValue()
    {
        var temperature = ProfileParserTests.Parse().ObjectBlocks[0].Vars.Single(v => v.Name == "temperature");

        var result = Apply(temperature.Source.SourceTransformers[0], 21.5);

        // From 21.5 the profile's expression gives 43.0, while OriginValue keeps the untouched
        // input.
        Assert.Equal(43.0, Convert.ToDouble(result.Value));
        Assert.Equal(21.5, result.OriginValue);
    }

    [Fact]
    public void BooleanResultIsReplacedByIfTrueOrIfFalse()
    {
        var t = VariableTransformations.ParseTransform(JObject.Parse("""{ "type": "expr", "expr": "x > 40", "if_true": "WARNING", "if_false": "OK" }"""));

        // 43.0 > 40 is true and gives "WARNING"; 20.0 gives "OK".
        Assert.Equal("WARNING", Apply(t, 43.0).Value);
        Assert.Equal("OK", Apply(t, 20.0).Value);
    }

    [Fact]
    public void ExpressionCallsTheBoundHelpers()
    {
        var t = ExprTransformation.Parse(JObject.Parse("""{ "expr": "TimeUtils.DurationToHumanReadableString(x)" }"""));

        // 90061000 ms is 86400000 + 3600000 + 60000 + 1000: one day, hour, minute and second, each
        // padded to two digits.
        Assert.Equal("01д 01ч 01м 01с", Apply(t, 90061000L).Value);
    }

    [Fact]
    public void FailingExpressionGivesNull()
    {
        var t = ExprTransformation.Parse(JObject.Parse("""{ "expr": "x.NoSuchMember" }"""));

        // An expression that fails at evaluation yields a null value instead of throwing.
        Assert.Null(Apply(t, 5).Value);
    }
}
