/*
 * Renders an i element whose classes come from the icon name, color, size, variant and the
 * circular and right-to-left flags. Its font size comes from an inline style.
 */
namespace Bit.BlazorUI;

/// <summary>An icon of the library's icon set.</summary>
public class BitIcon : BitComponentBase
{
    [Parameter] public bool Circular { get; set; }
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public bool FlipRtl { get; set; }
    [Parameter] public string? FontSize { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public BitSize? Size { get; set; }
    [Parameter] public BitVariant? Variant { get; set; }

    protected override string RootElementClass => "bit-ico";

    protected override void RegisterCssClasses()
    {
        // Each Register lambda adds its class only when its parameter is set. For example,
        // IconName "Add" yields bit-icon and bit-icon--Add.
        ClassBuilder.Register(() => IconName.HasValue(true) ? $"bit-icon bit-icon--{IconName}" : null)
                    .Register(() => Color is { } c ? $"bit-clr-{Lower(c)}" : null)
                    .Register(() => Size is { } s ? $"bit-ico-{Lower(s)}" : null)
                    .Register(() => Variant is { } v ? $"bit-ico-{Lower(v)}" : null)
                    .Register(() => Join(Circular ? "bit-ico-cir" : null, FlipRtl ? "bit-ico-frt" : null));
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => FontSize.HasValue(true) ? $"font-size:{FontSize}" : null);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "i");
        // Without an AriaLabel the icon is hidden from assistive technology. With one, role img
        // exposes it as an image.
        if (AriaLabel is null) builder.AddAttribute(8, "aria-hidden", "true");
        else builder.AddAttribute(9, "role", "img");
        builder.CloseElement();
    }
}
