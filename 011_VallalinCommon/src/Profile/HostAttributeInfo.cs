/*
 * Describes one host attribute: name, default, title, source variable and required flag.
 */
namespace Vallalin.Common.Profile
{
    public class HostAttributeInfo
    {
        public string Name;
        public string DefaultValue;
        public string Title;
        public string SourceVar;
        public bool Required;
    }
}
