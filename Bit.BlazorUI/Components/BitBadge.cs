/*
 * Renders a span showing Content as text, with classes taken from its variant, color and size.
 */
namespace Bit.BlazorUI;

/// <summary>A small count or label.</summary>
public class BitBadge : BitComponentBase
{
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public object? Content { get; set; }
    [Parameter] public BitSize? Size { get; set; }
    [Parameter] public BitVariant? Variant { get; set; }

    protected override string RootElementClass => "bit-bdg";

    protected override void RegisterCssClasses()
    {
        // Unset values fall back to the defaults, so a bare badge gets "bit-bdg-fill
        // bit-clr-primary".
        ClassBuilder.Register(() => $"bit-bdg-{Lower(Variant ?? BitVariant.Fill)} bit-clr-{Lower(Color ?? BitColor.Primary)}")
                    .Register(() => Size is { } s ? $"bit-bdg-{Lower(s)}" : null);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "span");
        // Any object is shown through its ToString; null shows nothing.
        builder.AddContent(8, Content?.ToString());
        builder.CloseElement();
    }
}
