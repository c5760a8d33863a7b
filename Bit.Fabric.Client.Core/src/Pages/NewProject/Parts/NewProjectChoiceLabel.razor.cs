/*
 * Renders a choice button's label as nested spans. An outer np-choice span holds an optional icon
 * and a text span. The text span holds a title, with an optional badge inside the title, and an
 * optional description below it. Each optional piece appears only when its parameter is not null,
 * so an empty string still renders its element.
 */
using Bit.BlazorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

/// <summary>
/// The words of a choice button: an optional icon, a title with an optional badge, and an optional
/// description under it. The same for every button, so the whole page picks from one pattern.
/// </summary>
public partial class NewProjectChoiceLabel : ComponentBase
{
    [Parameter] public string? IconName { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? Badge { get; set; }
    [Parameter] public string? Description { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "np-choice");

        // The icon is aria-hidden, so screen readers read only the text.
        if (IconName is not null)
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "np-choice-icon");
            builder.AddAttribute(4, "aria-hidden", "true");
            // Every element keeps fixed sequence numbers, so the render diff stays stable when
            // optional pieces appear or disappear.
            builder.OpenComponent<BitIcon>(5);
            builder.AddComponentParameter(6, "IconName", IconName);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "np-choice-text");

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "np-choice-title");
        builder.AddContent(11, Text);

        // The badge sits inside the title span, so it shares the title's line.
        if (Badge is not null)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "np-choice-badge");
            builder.AddContent(14, Badge);
            builder.CloseElement();
        }

        // Closes the title span before the description, which keeps the description outside the
        // title.
        builder.CloseElement();

        if (Description is not null)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "np-choice-description");
            builder.AddContent(17, Description);
            builder.CloseElement();
        }

        // Closes the text span and then the outer span, in the reverse order they were opened.
        builder.CloseElement();
        builder.CloseElement();
    }
}
