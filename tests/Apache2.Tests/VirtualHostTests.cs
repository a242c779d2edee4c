using Apache2;
using Xunit;

namespace Apache2.Tests;

public class VirtualHostTests
{
    private const string ConfigPath = "/etc/apache2/sites-available/000-default.conf";

    [Fact]
    public async Task GetServerNameAsync_ReadsIndentedDirective()
    {
        // The file may not exist; the finally block restores it, or deletes it if there was none.
        var original = File.Exists(ConfigPath) ? await File.ReadAllTextAsync(ConfigPath) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        try
        {
            // The commented ServerName comes first, so a parser that took the first match or
            // rejected indented lines would fail.
            await File.WriteAllTextAsync(ConfigPath,
                "<VirtualHost *:80>\n    # ServerName commented\n    ServerName smd.example.test\n</VirtualHost>\n");

            Assert.Equal("smd.example.test", await new VirtualHost().GetServerNameAsync());
        }
        finally
        {
            if (original != null) await File.WriteAllTextAsync(ConfigPath, original);
            else File.Delete(ConfigPath);
        }
    }
}
