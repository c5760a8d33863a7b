/*
 * Renders one sortable header cell whose button reports its Key through OnSort, leaving the
 * ordering to the parent that passes Active and Ascending back in.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools
{
    public partial class BevToolsSortHeader : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "th");
            // Numeric columns get "bev-num bev-sortable", and others get "bev-sortable" only.
            __builder.AddAttribute(1, "class", (Numeric ? "bev-num " : "") + ("bev-sortable"));
            // The value is "none" unless Active is set; then Ascending chooses "ascending" or
            // "descending".
            __builder.AddAttribute(2, "aria-sort", Active ? Ascending ? "ascending" : "descending" : "none");
            __builder.AddAttribute(3, "title", Title);
            __builder.OpenElement(4, "button");
            __builder.AddAttribute(5, "type", "button");
            __builder.AddAttribute(6, "class", "bev-sort");
            __builder.AddAttribute(7, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => OnSort.InvokeAsync(Key)
            ));
            __builder.AddContent(8, Label);

            if (Active)
            {
                // The arrow is hidden from screen readers because aria-sort already states the
                // order.
                __builder.OpenElement(9, "span");
                __builder.AddAttribute(10, "aria-hidden", "true");
                __builder.AddContent(11, Ascending ? " ▲" : " ▼");
                __builder.CloseElement(); // span

            }

            __builder.CloseElement(); // button
            __builder.CloseElement(); // th
        }
    }
}
