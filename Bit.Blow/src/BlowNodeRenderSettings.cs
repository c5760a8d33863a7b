/*
 * Holds one node's immutable render options and compares them with candidate values through
 * SameAs. Template and AriaLabels match only when they are the same instance, and the other
 * options compare by value. State is not part of that comparison.
 */
using Microsoft.AspNetCore.Components;

namespace Bit.Blow;

public sealed class BlowNodeRenderSettings
{
    public RenderFragment<BlowNode> Template { get; init; } = BlowNodeSlot.DefaultContent;

    /// <summary>
    /// Bumping this value makes SameAs report a difference even when every other option is
    /// unchanged.
    /// </summary>
    public int RenderEpoch { get; init; }

    public bool Focusable { get; init; } = true;

    public string? DescribedBy { get; init; }

    public bool Elevate { get; init; }

    public bool ElevateWhileDragging { get; init; } = true;

    public BlowAriaLabels AriaLabels { get; init; } = BlowAriaLabels.Default;

    public string? ConnectionKey { get; init; }

    internal Func<BlowNode, BlowNodeState>? State { get; init; }

    internal bool SameAs(
        RenderFragment<BlowNode> template,
        int epoch,
        bool focusable,
        string? describedBy,
        bool elevate,
        bool elevateWhileDragging,
        BlowAriaLabels ariaLabels,
        string? connectionKey)
    {
        // A freshly created template delegate or labels object counts as a change, even if its
        // content is the same.
        return ReferenceEquals(Template, template)
            && RenderEpoch == epoch
            && Focusable == focusable
            && DescribedBy == describedBy
            && Elevate == elevate
            && ElevateWhileDragging == elevateWhileDragging
            && ReferenceEquals(AriaLabels, ariaLabels)
            && ConnectionKey == connectionKey;
    }
}
