namespace Bit.Blow;

/// <summary>Everything a <see cref="BlowGraphValidator"/> run found.</summary>
public sealed class BlowValidationResult
{
    private readonly bool _truncated;
    private readonly Dictionary<string, List<BlowValidationIssue>> _byNode = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<BlowValidationIssue>> _byEdge = new(StringComparer.Ordinal);

    /// <summary>Builds a result from an ordered list of issues.</summary>
    public BlowValidationResult(IReadOnlyList<BlowValidationIssue> issues, bool truncated = false)
    {
        // Issues with neither id set appear only in Issues, never in ForNode or ForEdge.
        ArgumentNullException.ThrowIfNull(issues);

        Issues = issues;
        _truncated = truncated;

        foreach (var issue in issues)
        {
            if (issue.NodeId is { } nodeId)
            {
                Index(_byNode, nodeId, issue);
            }
            if (issue.EdgeId is { } edgeId)
            {
                Index(_byEdge, edgeId, issue);
            }
        }
    }

    /// <summary>Every issue, in the order rules reported them.</summary>
    public IReadOnlyList<BlowValidationIssue> Issues { get; }

    /// <summary>The issues attached to <paramref name="nodeId"/>, in report order.</summary>
    public IReadOnlyList<BlowValidationIssue> ForNode(string nodeId)
        => _byNode.TryGetValue(nodeId, out var issues) ? issues : [];

    /// <summary>The issues attached to <paramref name="edgeId"/>, in report order.</summary>
    public IReadOnlyList<BlowValidationIssue> ForEdge(string edgeId)
        => _byEdge.TryGetValue(edgeId, out var issues) ? issues : [];

    internal static void Index(Dictionary<string, List<BlowValidationIssue>> map, string key, BlowValidationIssue issue)
    {
        if (!map.TryGetValue(key, out var issues))
        {
            // Each key gets its own list on first use, and that list keeps report order.
            map[key] = issues = [];
        }
        issues.Add(issue);
    }
}
