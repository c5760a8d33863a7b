namespace Bit.Blow;

/// <summary>
/// The per-node presentational state read aloud by <see cref="BlowAriaLabels.NodeState"/>.
/// </summary>
public readonly record struct BlowNodeState(BlowNode Node, int Incoming, int Outgoing, IReadOnlyList<BlowValidationIssue> Issues, BlowRunState Run);

/// <summary>
/// A node's run status in an executing flow, with an optional message.
/// </summary>
public readonly record struct BlowRunState(BlowRunStatus Status, string? Message = null);
