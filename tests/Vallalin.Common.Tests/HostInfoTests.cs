using Vallalin.Common.Types;
using Xunit;

namespace Vallalin.Common.Tests;

public class HostInfoTests
{
    [Fact]
    public void CloneChangesLeaveTheOriginal()
    {
        var original = new HostInfo { Hostname = "a", CustomData = new Dictionary<string, object> { ["profile"] = "p" } };
        original.Attributes.Add(new AttributeInfo("n", "v"));

        // Clone must copy the attribute list and the custom data dictionary, not share them.
        // Changing either on the clone must leave the original as it was.
        var clone = original.Clone();
        clone.Hostname = clone.Hostname2;
        clone.Attributes.Clear();
        clone.CustomData["profile"] = "other";

        Assert.Equal("a", original.Hostname);
        Assert.Single(original.Attributes);
        Assert.Equal("p", original.CustomData["profile"]);
    }
}
