using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.Blow;

/// <summary>
/// The editing surface for nodes, edges and the connections drawn between
/// their handles.
/// </summary>
public partial class BlowCanvas : ComponentBase, IBlowContext, IAsyncDisposable
{
    #region Private Types

    /// <summary>
    /// One attachment of one connection: a resolved handle pin or a computed
    /// floating anchor (source or target end of the dragged line).
    /// </summary>
    private sealed partial record ConnectionSource;

    /// <summary>
    /// The full input key of a geometry derivation: the two endpoints and
    /// their sides, the resolved router and the knob values. Equal keys
    /// ⇒ the computed geometry is identical, which is what lets redundant
    /// re-routes be skipped and cached. Value records compare component-wise,
    /// so a knob change always misses the key.
    /// </summary>
    private readonly record struct RouteKey(
        BlowXYPosition Source,
        BlowPosition SourceSide,
        BlowXYPosition Target,
        BlowPosition TargetSide,
        IBlowEdgeRouter Router,
        (double Curvature, double StepOffset, double CornerRadius, double Smoothing, int Jumps) Settings);

    /// <summary>The dragged source or target of a reconnect or new connection.</summary>
    private readonly record struct ConnectionDrop(
        string FromNode,
        string FromHandle,
        BlowHandleType FromType,
        string ToNode,
        string ToHandle,
        BlowHandleType ToType);

    /// <summary>What to report when a connection gesture ends.</summary>
    private readonly record struct ConnectionEnd(
        BlowConnectionStartInfo Start,
        BlowXYPosition FlowPosition,
        double ClientX,
        double ClientY,
        bool Valid,
        bool Dropped,
        BlowEdge? Reconnected,
        bool Rewired,
        BlowConnectionRejection Rejection);

    #endregion
}
