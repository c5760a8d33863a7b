namespace Bit.BevTools;

/// <summary>One line of the runtime tab: a name, its value, what it means.</summary>
public sealed record BevToolsRuntimeFact(string Name, string Value, string? Hint, BevToolsSeverity Severity);
