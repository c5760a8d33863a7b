/*
 * Renders its child content only when Version differs from the version it last rendered, so a
 * change to ChildContent alone does not re-render it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Blow;

public sealed class BlowRenderGate : ComponentBase
{
    int _rendered;

    [Parameter] public int Version { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override bool ShouldRender() => Version != _rendered;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Records the version before adding content, so the next ShouldRender compares against
        // this render.
        _rendered = Version;
        builder.AddContent(0, ChildContent);
    }
}
