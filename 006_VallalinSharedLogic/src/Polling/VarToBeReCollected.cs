using Vallalin.Common.Profile;

namespace Vallalin.SharedLogic.Polling
{
    /// <summary>
    /// A variable of a block to be read again in a re-collection pass; equal by value, so it works as
    /// a set member.
    /// </summary>
    public record VarToBeReCollected(string Name, VariableScope Scope, int? Index, string StringIndex);
}
