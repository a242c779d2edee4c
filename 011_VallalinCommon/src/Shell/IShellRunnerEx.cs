namespace Vallalin.Common.Shell
{
    /// <summary>
    /// A shell runner whose output is stdout followed by stderr.
    /// </summary>
    public interface IShellRunnerEx : IShellRunner
    {
    }
}
