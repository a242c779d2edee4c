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

    // Names the callers use; a name meaning one of the modes above shares its value.
    Prod = Disabled,
    Write = CollectStubData,
    Save = CollectStubData,
    SAVE_TO_STUBS = CollectStubData,
    Read = UseStubData,
    USE_STUBS = UseStubData,
    /// <summary>
    /// Ping stubs are read in Read mode, so Check (the ping stubs' read check) is Read.
    /// </summary>
    Check = UseStubData,

    /// <summary>
    /// Live polling; each host's parameters are dumped beside its stubs.
    /// </summary>
    Dump,
    /// <summary>
    /// Live polling with an optional collection delay.
    /// </summary>
    Test,
    /// <summary>
    /// Stub output starts with a delay line (firmware update).
    /// </summary>
    Predefined,
    /// <summary>
    /// NetApp: the second controller is queried too, the first one's reply is kept.
    /// </summary>
    CurrentFirst,
    /// <summary>
    /// Agent hosts answer from stub data.
    /// </summary>
    AgentHostStubs,
    /// <summary>
    /// Subsystems such as KVM answer with stand-in values.
    /// </summary>
    StubSubsystems,
}
