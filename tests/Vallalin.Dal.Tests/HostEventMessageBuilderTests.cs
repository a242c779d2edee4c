using Vallalin.Common.Enums;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.Dal.TextTemplates.HostEvents.Alerts;
using Vallalin.Dal.TextTemplates.HostEvents.Templates.Mustache.Models;
using Xunit;

namespace Vallalin.Dal.Tests;

/// <summary>
/// The container fixture is shared by every class in this collection, so these tests run one at a
/// time against the same database.
/// </summary>
[Collection(nameof(DalContainer))]
public class HostEventMessageBuilderTests
{
    private readonly DalContainer _dal;

    public HostEventMessageBuilderTests(DalContainer dal) => _dal = dal;

    [Fact]
    public void StatusChangeTextIsBuiltFromItsTemplates()
    {
        var builder = _dal.Resolve<HostEventMessageBuilder>();

        // The transcript comes from the template resource; the expected text below depends on it
        // reading "The host is offline."
        var transcript = builder.GetTextFromTemplate(HostEventTemplate.HostStatusOffline);
        // ToString("G") gives the enum member name, "Offline", which appears verbatim in the
        // description.
        var description = builder.BuildChangeStatusDescription(HostStatus.Offline.ToString("G"), transcript, "Fan 2: 0 rpm");

        Assert.Equal("Host status is changed.", builder.BuildChangeStatusName());
        // The description joins the status sentence, the template transcript and the extra info
        // with single spaces.
        Assert.Equal("Host status changed to Offline. The host is offline. Fan 2: 0 rpm", description);
    }

    [Fact]
    public void ParameterWithoutIndexLosesTheIndexPlaceholderAndItsSpace()
    {
        var builder = _dal.Resolve<HostEventMessageBuilder>();

        // The null second argument drops the index placeholder together with its leading space;
        // the null lower bound still prints as "null".
        var text = builder.BuildOutOfRangeEventDescription("CPU temperature", null, HostStatus.DeviceError, "95", "70", null, 90);

        Assert.Equal("CPU temperature is DeviceError: value 95 (was 70) is out of range null..90.", text);
    }

    [Fact]
    public void AlertEmailBodyListsEveryAlertAndParameter()
    {
        var builder = _dal.Resolve<HostEventMessageBuilder>();
        var parameter = new AlertParameterTemplate("Cooling", "Critical", "Fan", null, "Critical", "0", null, null, "fans", "fan", null, "1200", null, null);
        var model = new NotificationAlertEmailBodyTemplateModel(
            new List<AlertTemplate> { new("fan stopped", "5 min", new List<AlertParameterTemplate> { parameter }) },
            AlertChange.New, "R-2000", "srv-1", "SN1");

        var body = builder.BuildNotificationAlertEmailBodyMessage(model);

        Assert.Contains("R-2000 srv-1, serial number SN1", body);
        Assert.Contains("Rule fan stopped, duration 5 min", body);
        Assert.Contains("- Cooling Fan: 0 (Critical), was 1200", body);
    }
}
