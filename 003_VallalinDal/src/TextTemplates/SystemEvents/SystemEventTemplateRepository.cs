/*
 * Reads event template text files from a fixed folder under the application base directory and
 * caches each result in the injected LazyCache IAppCache. Each GetTemplate overload maps its code
 * to a file name through the ToTemplateFileName extensions and builds a cache key. The local Load
 * function touches the disk only when that key is not yet cached.
 */
using System;
using System.IO;
using Vallalin.Common.Enums;
using LazyCache;

namespace Vallalin.Dal.TextTemplates.SystemEvents;

public class SystemEventTemplateRepository
{
    private const string TextTemplates = nameof(TextTemplates);
    private const string SystemEvents = nameof(SystemEvents);
    private const string Templates = nameof(Templates);

    /// <summary>
    /// This is resolved once per process from the application's base folder, so the templates are
    /// found whatever the working directory.
    /// </summary>
    private static readonly string FolderPath = Path.Combine(AppContext.BaseDirectory,
        TextTemplates, SystemEvents,Templates);

    private readonly IAppCache _cache;

    public SystemEventTemplateRepository(IAppCache cache)
    {
        _cache = cache;
    }

    /// <summary>
    /// A missing file yields an empty string rather than an error, and that empty string is cached
    /// like real text. With DateTimeOffset.MaxValue as the expiry, no entry expires by time, so
    /// adding or editing a file later is not seen while the entry stays cached. The key joins code
    /// and template, e.g. "SmtpFail_Name".
    /// </summary>
    public string GetTemplate(SystemEventCode code, SystemEventTemplate template)
    {
        string Load()
        {
            var path = Path.Combine(FolderPath, code.ToTemplateFileName(template));
            if (File.Exists(path))
                return File.ReadAllText(path);
            return string.Empty;
        }

        return _cache.GetOrAdd($"{code}_{template}", Load, DateTimeOffset.MaxValue);
    }

    /// <summary>
    /// The key here is the bare enum member name, e.g. "TimezoneChanged", with no template suffix.
    /// An undefined numeric value puts its number in the key and then throws NotSupportedException
    /// inside Load.
    /// </summary>
    public string GetTemplate(SystemEventDateTimeCode code)
    {
        string Load()
        {
            var path = Path.Combine(FolderPath, code.ToTemplateFileName());
            if (File.Exists(path))
                return File.ReadAllText(path);
            return string.Empty;
        }

        return _cache.GetOrAdd($"{code}", Load, DateTimeOffset.MaxValue);
    }

    public string GetTemplate(SystemEventLicenseActivationCode code)
    {
        string Load()
        {
            var path = Path.Combine(FolderPath, code.ToTemplateFileName());
            if (File.Exists(path))
                return File.ReadAllText(path);
            return string.Empty;
        }

        return _cache.GetOrAdd($"{code}", Load, DateTimeOffset.MaxValue);
    }

    public string GetTemplate(SystemEventDataLifetimeChanged code)
    {
        string Load()
        {
            var path = Path.Combine(FolderPath, code.ToTemplateFileName());
            if (File.Exists(path))
                return File.ReadAllText(path);
            return string.Empty;
        }

        return _cache.GetOrAdd($"{code}", Load, DateTimeOffset.MaxValue);
    }
}
