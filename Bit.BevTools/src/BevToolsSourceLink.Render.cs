/*
 * Renders a source location as "file:line", as an editor link when Location.Url is set and as
 * plain text otherwise. A muted note follows when the line may have moved since the build.
 */
using Microsoft.AspNetCore.Components;

namespace Bit.BevTools
{
    public partial class BevToolsSourceLink : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (Location.Url is { } url)
            {
                __builder.OpenElement(0, "a");
                __builder.AddAttribute(1, "class", "bev-link bev-mono");
                __builder.AddAttribute(2, "href", url);
                __builder.AddAttribute(3, "title", "Open " + Location.Path + " at line " + Location.Line + " in your editor" + Moved);
                __builder.AddContent(4, Location.FileName);
                __builder.AddContent(5, ":");
                __builder.AddContent(6, Location.Line);
                __builder.CloseElement(); // a
            }
            else
            {
                __builder.OpenElement(7, "span");
                __builder.AddAttribute(8, "class", "bev-mono");
                __builder.AddAttribute(9, "title", Location.Path + Moved);
                __builder.AddContent(10, Location.FileName);
                __builder.AddContent(11, ":");
                __builder.AddContent(12, Location.Line);
                __builder.CloseElement(); // span
            }
            // The note follows either branch, so both links and plain text flag locations that may
            // have moved.
            if (Location.MayHaveMoved)
            {
                __builder.AddMarkupContent(13, "<span class=\"bev-muted\"> (before hot reload)</span>");
            }
        }
    }
}
