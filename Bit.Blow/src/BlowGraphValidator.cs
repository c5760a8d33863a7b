namespace Bit.Blow;

/// <summary>Runs a set of <see cref="IBlowValidationRule"/>s over a graph and gathers the findings.</summary>
public sealed class BlowGraphValidator
{
    private readonly List<IBlowValidationRule> _rules;

    /// <summary>The most issues one run reports.</summary>
    public int MaxIssues { get; set; } = 1000;

    /// <summary>Creates a validator over <paramref name="rules"/>.</summary>
    public BlowGraphValidator(params IBlowValidationRule[] rules)
    {
        // The rules are copied, so later changes to the caller's array do not affect this
        // validator.
        _rules = [.. rules];
    }

    /// <summary>Runs every rule. A thrown exception propagates; cancellation is honoured at rule boundaries.</summary>
    public BlowValidationResult Validate(
        IEnumerable<BlowNode> nodes, IEnumerable<BlowEdge> edges, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);

        // Copying the inputs makes every rule see the same snapshot, even if the sources are lazy
        // or change.
        var context = new BlowValidationContext([.. nodes], [.. edges], cancellationToken);
        var issues = new List<BlowValidationIssue>();

        foreach (var rule in _rules)
        {
            // This is checked only between rules; long-running rules check the context token
            // themselves.
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var issue in rule.Validate(context))
            {
                // The cap is tested before adding, so the result holds exactly MaxIssues issues
                // and is flagged truncated only when at least one more would have been added.
                if (issues.Count >= MaxIssues)
                {
                    return new BlowValidationResult(issues, truncated: true);
                }

                issues.Add(issue);
            }
        }

        return new BlowValidationResult(issues);
    }
}

/// <summary>
/// How many connections touch each port, for rules that must know whether a handle is taken.
///
/// The key is (node, end, port) rather than handle alone, because handles are only unique within
/// an end of a node - a node may well declare one port name on both its source and its target.
/// </summary>
internal sealed class BlowHandleCounts
{
    private readonly Dictionary<(string NodeId, BlowHandleType Type, string HandleId), int> _counts = [];

    /// <param name="except">Ignore this edge - the one being validated, so it does not count
    /// itself as the connection it is being checked for.</param>
    public BlowHandleCounts(IEnumerable<BlowEdge> edges, BlowEdge? except = null)
    {
        foreach (var edge in edges)
        {
            // This compares by reference, so an equal but separate copy of the excluded edge is
            // still counted.
            if (ReferenceEquals(edge, except))
            {
                continue;
            }

            // A missing handle is stored as empty text, so all unnamed connections on one end
            // share a single count.
            Add((edge.Source, BlowHandleType.Source, edge.SourceHandle ?? string.Empty));
            Add((edge.Target, BlowHandleType.Target, edge.TargetHandle ?? string.Empty));
        }
    }

    public int At(string nodeId, BlowHandleType type, string? handleId, BlowConnectionMode mode = BlowConnectionMode.Strict)
    {
        var count = _counts.GetValueOrDefault((nodeId, type, handleId ?? string.Empty));

        if (mode == BlowConnectionMode.Loose)
        {
            // A Loose edge rides on whichever end of the port it matches, so either end counts.
            var opposite = type == BlowHandleType.Source ? BlowHandleType.Target : BlowHandleType.Source;
            count += _counts.GetValueOrDefault((nodeId, opposite, handleId ?? string.Empty));
        }

        return count;
    }

    private void Add((string NodeId, BlowHandleType Type, string HandleId) key)
    {
        _counts[key] = _counts.GetValueOrDefault(key) + 1;
    }
}
