using System;
using System.IO;
using LazyCache;

namespace Vallalin.Dal.TextTemplates.HostEvents;

/// <summary>
/// Reads event message templates from a folder under the process working directory and caches each
/// one by template name for the life of the cache.
/// </summary>
public class HostEventsTemplateRepository
{
    private readonly IAppCache _cache;

    private const string TextTemplates = "TextTemplates";
    private const string HostEvents = "HostEvents";
    private const string Templates = "Templates";
    /// <summary>
    /// Resolved once, when the class is first used, from the application's base folder, so the
    /// working directory does not move it.
    /// </summary>
    private static readonly string FolderPath = Path.Combine(AppContext.BaseDirectory, TextTemplates,
        HostEvents, Templates);

    public HostEventsTemplateRepository(IAppCache cache)
    {
        _cache = cache;
    }

    /// <summary>
    /// Returns the template text. It returns an empty string when the file is absent and throws
    /// NotSupportedException for a template with no file mapping.
    /// </summary>
    public string GetTemplate(HostEventTemplate template)
    {
        string GetTemplateBody()
        {
            var fileName = template.ToTemplateFileName();
            var filePath = Path.Combine(FolderPath, fileName);
            if (File.Exists(filePath))
            {
                var s = File.ReadAllText(filePath);
                return s;
            }

            // An empty result is cached like any other, so a file added later is not picked up
            // while the entry lives.
            return string.Empty;
        }

        // The key is the enum member name, for example "CollectorFailFull". Because the expiry is
        // DateTimeOffset.MaxValue, the entry never expires, so edits to a file on disk are seen
        // only after the cache is cleared or the process restarts.
        return _cache.GetOrAdd($"{template:G}", GetTemplateBody, DateTimeOffset.MaxValue);
    }
}
