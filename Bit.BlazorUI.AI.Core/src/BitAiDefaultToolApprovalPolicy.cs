/*
 * Decides whether a tool call needs user approval. A tool name remembered as always approved,
 * matched case-insensitively, never needs it. Otherwise an explicit RequiresApproval value wins,
 * and when it is unset only Destructive-risk tools need approval.
 */
namespace Bit.BlazorUI;

public sealed class BitAiDefaultToolApprovalPolicy : IBitAiToolApprovalPolicy
{
    public ValueTask<bool> RequiresApprovalAsync(BitAiToolDefinition definition, BitAiToolInvocation invocation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        lock (_alwaysApproved)
        {
            if (_alwaysApproved.Contains(definition.Name))
            {
                return ValueTask.FromResult(false);
            }
        }
        return ValueTask.FromResult(definition.RequiresApproval ?? definition.Risk == BitAiToolRisk.Destructive);
    }
    public void RememberAlwaysApproved(string toolName)
    {
        ArgumentNullException.ThrowIfNull(toolName);
        lock (_alwaysApproved) _alwaysApproved.Add(toolName);
    }

    /// <summary>
    /// Both methods read and write this set, so it is guarded by locking on itself.
    /// </summary>
    private readonly HashSet<string> _alwaysApproved = new(StringComparer.OrdinalIgnoreCase);
}
