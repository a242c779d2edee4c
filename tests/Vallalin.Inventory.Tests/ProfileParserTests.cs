using Newtonsoft.Json.Linq;
using Vallalin.Common.Profile;
using Vallalin.Inventory.DeviceModels.VarTransformation;
using Vallalin.Inventory.Exceptions;
using Vallalin.Inventory.Parsing;
using Xunit;

namespace Vallalin.Inventory.Tests;

/// <summary>
/// ProfileParser as the collector's ProfileJsonDatabaseService calls it: model and profile JSON text.
/// </summary>
public class ProfileParserTests
{
    /// <summary>
    /// Read from the Data folder in the test output directory on every access, so callers may edit
    /// their own copy freely.
    /// </summary>
    public static string Model => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "model.json"));
    public static string Profile => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "profile.json"));

    /// <summary>
    /// Every call parses afresh; the ExprTransformation and HostDataReceiver tests depend on this
    /// fixture data too.
    /// </summary>
    public static ProfileInfo Parse() => ProfileParser.ParseStringJsons(Model, Profile);

    [Fact]
    public void ParsesModelBlocksVariablesAndListItems()
    {
        var profile = Parse();

        Assert.Equal("Test server profile", profile.Name);
        Assert.False(profile.Model.RequireLicense);
        Assert.Equal("2U", profile.Model.FormFactor);
        Assert.Equal("vendor", Assert.Single(profile.Model.Attributes).Name);

        var system = Assert.Single(profile.ObjectBlocks);
        // Variables keep the order in which the profile declares them.
        Assert.Equal(new[] { "serial", "temperature" }, system.Vars.Select(v => v.Name));
        // WellKnownVariables holds the same instance as the block, not a copy.
        Assert.Same(system.Vars[0], profile.WellKnownVariables["serial"]);
        Assert.Equal(VariableScope.INVENTORY, system.Vars[0].Scope);
        Assert.Equal("master_config", system.Vars[0].Source.StatusSource);
        Assert.Equal(VariableScope.SENSORS, system.Vars[1].Scope);
        Assert.IsType<ExprTransformation>(Assert.Single(system.Vars[1].Source.SourceTransformers));
        Assert.Empty(system.Vars[1].Source.StatusTransformers);

        var fans = Assert.Single(profile.ListBlocks);
        // Keys are sorted before comparing because dictionary order is not part of the contract.
        Assert.Equal(new[] { 1, 2 }, fans.InventoryItems.Keys.OrderBy(i => i));
        // Item 1 keeps its {INDEX} placeholder in the parsed source.
        Assert.Equal("snmp:oid:1.3.6.1.4.1.99.{INDEX}", fans.InventoryItems[1]["speed"].Source.Source);
        Assert.Equal("echo:0", fans.InventoryItems[2]["speed"].Source.Source);
        // InventoryItemsStr holds the items keyed by name instead of by number.
        Assert.Equal("echo:1200", fans.InventoryItemsStr["PSU-FAN"]["speed"].Source.Source);
    }

    [Fact]
    public void RequiredAttributeOnMissingVariableIsAParseError()
    {
        var profile = JObject.Parse(Profile);
        // Points the first host attribute at a variable the profile lacks; the error must name
        // that variable.
        profile["hostAttributes"]![0]!["sourceVar"] = "system/asset_tag";

        var e = Assert.Throws<InventoryParseException>(() => ProfileParser.ParseStringJsons(Model, profile.ToString()));
        Assert.Contains("asset_tag", e.Message);
    }

    [Fact]
    public void BlockInsideBlockIsAParseError()
    {
        var profile = JObject.Parse(Profile);
        var system = (JObject)profile["blocks"]![0]!;
        ((JArray)system["blockElement"]!["vars"]!).Add(new JObject { ["type"] = "VALLALIN:OBJECT_BLOCK", ["blockName"] = "inner", ["blockElement"] = new JObject() });

        Assert.Throws<InventoryParseException>(() => ProfileParser.ParseStringJsons(Model, profile.ToString()));
    }
}
