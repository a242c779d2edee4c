namespace Vallalin.Common.ProcessUtils;

/// <summary>
/// A process runner whose output is stdout followed by stderr.
/// </summary>
public interface IProcessRunnerEx : IProcessRunner
{
}
