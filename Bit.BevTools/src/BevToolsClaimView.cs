namespace Bit.BevTools;

/// <summary>One claim of the signed-in principal.</summary>
public sealed record BevToolsClaimView(string Type, string Value, string? Issuer);
