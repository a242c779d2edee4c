// Replacement for Mustache.FormatCompiler (the Mustache package is not served here). Compile parses
// the template with Stubble.Core, so a malformed template fails here rather than at the first render.
using Stubble.Core.Parser;

namespace Mustache;

public class FormatCompiler
{
    public Generator Compile(string format)
    {
        new InstanceMustacheParser().Parse(format, null, 0, null);
        return new Generator(format);
    }
}
