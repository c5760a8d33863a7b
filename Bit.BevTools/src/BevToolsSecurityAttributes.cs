namespace Bit.BevTools;

/// <summary>
/// Prevents BevTools from inspecting or exporting a type, property, or field.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
public sealed class BevToolsIgnoreAttribute : Attribute;

/// <summary>
/// Masks a value as [REDACTED] in every BevTools surface.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = true)]
public sealed class BevToolsSensitiveAttribute : Attribute;
