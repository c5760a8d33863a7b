/*
 * Wraps its content in a focusable span and puts the tip text in a nested span with role tooltip,
 * linked to the wrapper by aria-describedby. An Alignment adds a placement class.
 */
namespace Bit.BlazorUI;

/// <summary>Shows a text next to its content on hover and focus (described-by for screen readers).</summary>
public class BitTooltip : BitComponentBase
{
    [Parameter] public BitPlacement? Alignment { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Text { get; set; }

    protected override string RootElementClass => "bit-tlt";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Alignment is { } a ? $"bit-tlt-{Lower(a)}" : null);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "span");
        // The tab index defaults to 0 so the wrapper can take keyboard focus even when its content
        // cannot.
        builder.AddAttribute(8, "tabindex", TabIndex ?? "0");
        builder.AddAttribute(9, "aria-describedby", $"{_Id}-tip");
        builder.AddContent(10, ChildContent);
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "id", $"{_Id}-tip");
        builder.AddAttribute(13, "role", "tooltip");
        builder.AddAttribute(14, "class", "bit-tlt-txt");
        builder.AddContent(15, Text);
        builder.CloseElement();
        builder.CloseElement();
    }
}
