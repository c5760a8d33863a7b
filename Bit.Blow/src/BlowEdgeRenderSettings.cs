using Microsoft.AspNetCore.Components;

namespace Bit.Blow;

/// <summary>
/// Immutable per-edge context: identical for every edge in a given surface
/// configuration, so it becomes the <see cref="BlowEdgePresenter"/>'s snapshot-cached
/// constructor payload. Built once per boundary layout. The
/// <see cref="RenderEpoch"/> carries edge-render *freshness*: the snapshot cache cannot see a
/// streamed template whose edge count is unchanged, so the surface bumps the epoch on every
/// edge-relevant boundary render and the presenter dirty-renders well-known edges regardless
/// of snapshot identity. <see cref="State"/> and <see cref="NodeName"/> are delegates
/// (constant for the surface's lifetime); the exposed seams — endpoint-name resolution and
/// the surface notification contract — ride these. Identity covers exactly cache-affecting
/// fields; the delegates are behavior, not the snapshot.
/// </summary>
public sealed class BlowEdgeRenderSettings
{
    /// <remarks> Init-only snapshot contract, construct once per layout: a confirmed intent never sees the settings object swapped afterwards.</remarks>
    public RenderFragment<BlowEdgeContext>? Template { get; init; }

    /// <summary>
    /// Part of the snapshot identity in SameAs, so toggling it changes identity and the cached edge
    /// payload is replaced.
    /// </summary>
    public bool SuppressLabel { get; init; }

    /// <summary>
    /// Compared by value in SameAs; a changed epoch alone is enough to mark the settings different,
    /// which is how same-count template updates reach edges.
    /// </summary>
    public int RenderEpoch { get; init; }

    /// <summary>
    /// Defaults to true, so edges are keyboard-focusable unless a layout opts out.
    /// </summary>
    public bool Focusable { get; init; } = true;

    public string? DescribedBy { get; init; }

    /// <summary>
    /// Compared by reference in SameAs: an equal but separately built instance counts as a change.
    /// </summary>
    public BlowAriaLabels AriaLabels { get; init; } = BlowAriaLabels.Default;

    public string? ConnectionKey { get; init; }

    /// <summary>
    /// Deliberately left out of SameAs; swapping this delegate alone never invalidates the cached
    /// snapshot.
    /// </summary>
    internal Func<BlowEdge, BlowEdgeState> State { get; init; } = edge => new BlowEdgeState(edge, []);

    /// <summary>
    /// Identity by default, so endpoints are named by their raw node id until a resolver is
    /// supplied.
    /// </summary>
    internal Func<string, string> NodeName { get; init; } = id => id;

    /// <summary>
    /// Snapshot-cache identity, deliberately omitting <see cref="State"/> /
    /// <see cref="NodeName"/> (stable delegates, not render-relevant data).
    /// </summary>
    internal bool SameAs(
        RenderFragment<BlowEdgeContext>? template,
        bool suppressLabel,
        int epoch,
        bool focusable,
        string? describedBy,
        BlowAriaLabels ariaLabels,
        string? connectionKey) =>
        ReferenceEquals(Template, template) &&
        SuppressLabel == suppressLabel &&
        RenderEpoch == epoch &&
        Focusable == focusable &&
        DescribedBy == describedBy &&
        ReferenceEquals(AriaLabels, ariaLabels) &&
        ConnectionKey == connectionKey;
}
