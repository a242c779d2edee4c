/*
 * Resolves stub settings once, in the constructor; for mode and folder an environment variable
 * wins over the app setting, which wins over the default.
 */
using System;
using System.Configuration;

namespace Vallalin.Common.Stubs;

public class StubProperties
{
    public StubMode Mode;
    public bool UseStubForVersion;
    public string StubFolder;

    public StubProperties()
    {
        // Enum.Parse is case-sensitive here and throws on an unknown name; bool.Parse below throws
        // on anything but true or false.
        var modeValue = Environment.GetEnvironmentVariable("DOZ_STUBS_STATE") ?? ConfigurationManager.AppSettings["StubsState"] ?? StubMode.Disabled.ToString();
        Mode = Enum.Parse<StubMode>(modeValue);

        var useStubForVersionValue = ConfigurationManager.AppSettings["UseStubForVersion"] ?? "false";
        UseStubForVersion = bool.Parse(useStubForVersionValue);

        StubFolder = Environment.GetEnvironmentVariable("DOZ_STUBS") ?? ConfigurationManager.AppSettings["Stubs"] ?? "stubs";
    }
}
