namespace Bit.Blow;

/// <summary>
/// The per-edge presentational state an <see cref = "BlowEdgeDrawer"/> receives.
/// </summary>
public readonly record struct BlowEdgeState(BlowEdge Edge, IReadOnlyList<BlowValidationIssue> Issues);
