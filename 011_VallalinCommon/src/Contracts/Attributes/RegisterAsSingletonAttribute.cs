namespace Vallalin.Common.Contracts.Attributes;

/// <summary>
/// Marks a class that is registered as a single instance.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class RegisterAsSingletonAttribute : Attribute
{
}
