using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Bit.Blow;

/// <summary>
/// The canvas's lifecycle: parameters, first render, the browser module, measuring and the
/// helpers the gesture code shares.
/// </summary>
public partial class BlowCanvas
{
    /// <summary>Whether a connection is being dragged, clicked or keyed.</summary>
    public bool IsConnecting => _connecting;

    /// <summary>The most serious validation issue at a handle, or null when it has none.</summary>
    public BlowValidationSeverity? ValidationSeverityAt(string nodeId, BlowHandleType handleType, string? handleId)
    {
        BlowValidationSeverity? worst = null;
        if (Validation is null) return null;
        foreach (var issue in Validation.ForNode(nodeId))
        {
            if (issue.PortType == handleType && BlowGraphIndex.SameHandle(issue.PortId, handleId)
                && (worst is null || issue.Severity > worst))
                worst = issue.Severity;
        }
        return worst;
    }
}
