/*
 * Turns a system event code plus placeholder values into finished text. It fetches each raw
 * template from SystemEventTemplateRepository and fills in values by plain string replacement. The
 * Build overloads return a SystemEventMessage with a name and a description, while the sub-message
 * methods each return a single filled string. Every method treats a null parameter dictionary as
 * empty, and the template then comes back unchanged.
 */
using System.Collections.Generic;
using System.Text;
using Vallalin.Common.Enums;

namespace Vallalin.Dal.TextTemplates.SystemEvents;

public class SystemEventMessageBuilder
{
    private readonly SystemEventTemplateRepository _repository;

    public SystemEventMessageBuilder(SystemEventTemplateRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Both the name and the description templates are read. For codes whose file mapping has no
    /// description file, such as DateTimeChanged, the description lookup throws
    /// NotSupportedException; use the list overload for those codes.
    /// </summary>
    public SystemEventMessage Build(SystemEventCode code,
        Dictionary<string, string>? nameParameters = null, Dictionary<string, string>? descriptionParameters = null)
    {
        if (nameParameters == null)
            nameParameters = new Dictionary<string, string>();
        if (descriptionParameters == null)
            descriptionParameters = new Dictionary<string, string>();
        var name = _repository.GetTemplate(code, SystemEventTemplate.Name);
        // Each key is matched literally, ordinally and case-sensitively against every occurrence,
        // in dictionary enumeration order. For example, key "{host}" with value "mail" turns "SMTP
        // {host} failed" into "SMTP mail failed". A value that contains a later key gets replaced
        // again, and an empty key makes Replace throw.
        foreach (var nameParam in nameParameters)
            name = name.Replace(nameParam.Key, nameParam.Value);
        var description = _repository.GetTemplate(code, SystemEventTemplate.Description);
        foreach (var descrParam in descriptionParameters)
            description = description.Replace(descrParam.Key, descrParam.Value);
        return new SystemEventMessage(name, description);
    }

    /// <summary>
    /// Fills the title and the body with the same placeholder values.
    /// </summary>
    public SystemEventMessage Build(SystemEventCode code, Dictionary<string, string> data) => Build(code, data, data);

    /// <summary>
    /// Fills a single date/time template the same way; a code with no file mapping throws
    /// NotSupportedException from the file-name lookup.
    /// </summary>
    public string BuildDateTimeSubMessage(SystemEventDateTimeCode code,
        Dictionary<string, string>? parameters = null)
    {
        if (parameters == null)
            parameters = new Dictionary<string, string>();
        var subMessage = _repository.GetTemplate(code);
        foreach (var param in parameters)
            subMessage = subMessage.Replace(param.Key, param.Value);

        return subMessage;
    }

    /// <summary>
    /// Only the name comes from a template, so codes without a description file work here. The
    /// description is the given lines, each followed by Environment.NewLine: "a","b" gives a,
    /// newline, b, newline. An empty list gives an empty description, and a null list throws at the
    /// foreach.
    /// </summary>
    public SystemEventMessage Build(SystemEventCode code, List<string> descriptions,
        Dictionary<string, string>? nameParameters = null)
    {
        if (nameParameters == null)
            nameParameters = new Dictionary<string, string>();
        var name = _repository.GetTemplate(code, SystemEventTemplate.Name);
        foreach (var nameParam in nameParameters)
            name = name.Replace(nameParam.Key, nameParam.Value);
        var sb = new StringBuilder();
        foreach (var descr in descriptions)
            sb.AppendLine(descr);

        var description = sb.ToString();
        return new SystemEventMessage(name, description);
    }

    /// <summary>
    /// The license activation template has no name/description split, so only this one file is
    /// filled.
    /// </summary>
    public string BuildLicenseActivationSubMessage(SystemEventLicenseActivationCode code,
        Dictionary<string, string>? parameters = null)
    {
        if (parameters == null)
            parameters = new Dictionary<string, string>();
        var subMessage = _repository.GetTemplate(code);
        foreach (var param in parameters)
            subMessage = subMessage.Replace(param.Key, param.Value);

        return subMessage;
    }

    /// <summary>
    /// Same fill-in for a data lifetime template; unmapped codes throw NotSupportedException.
    /// </summary>
    public string BuildDataLifetimeChangedSubMessage(SystemEventDataLifetimeChanged code,
        Dictionary<string, string>? parameters = null)
    {
        if (parameters == null)
            parameters = new Dictionary<string, string>();
        var subMessage = _repository.GetTemplate(code);
        foreach (var param in parameters)
            subMessage = subMessage.Replace(param.Key, param.Value);

        return subMessage;
    }
}
