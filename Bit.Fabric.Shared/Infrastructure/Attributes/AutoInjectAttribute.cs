namespace Bit.Fabric.Shared.Infrastructure.Attributes;

/// <summary>
/// Marks a field of a component or service that is to be filled from the service provider.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class AutoInjectAttribute : Attribute
{
}
