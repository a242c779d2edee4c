// Replacement for Mustache.Generator (the Mustache package is not served here). Renders the compiled
// template against an object's members with Stubble.Core. The output is plain text (mail bodies,
// report files), so values are not HTML-encoded.
using Stubble.Core;
using Stubble.Core.Builders;
using Stubble.Core.Settings;

namespace Mustache;

public class Generator
{
    private static readonly StubbleVisitorRenderer Renderer = new StubbleBuilder().Build();
    private static readonly RenderSettings Settings = new() { SkipHtmlEncoding = true };
    private readonly string _template;

    internal Generator(string template) => _template = template;

    public string Render(object source) => Renderer.Render(_template, source, Settings);
}
