namespace Vallalin.Common.Stubs;

/// <summary>
/// Disabled is the default, so live sources are used unless stubs are turned on.
/// </summary>
public enum StubMode
{
    /// <summary>
    /// Stubs are disabled
    /// </summary>
    Disabled,

    /// <summary>
    /// Stub data should be collected from the live sources and saved
    /// </summary>
    CollectStubData,

    /// <summary>
    /// Stub data should be obtained from the pre-generates files
    /// </summary>
    UseStubData,
}
