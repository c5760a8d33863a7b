/*
 * Renders an empty status element marked busy, sized and rounded by optional CSS values and tinted
 * by an optional background class.
 */
namespace Bit.BlazorUI;

/// <summary>A pulsing placeholder shown while content loads.</summary>
public class BitShimmer : BitComponentBase
{
    [Parameter] public BitColor? Background { get; set; }
    [Parameter] public string? Height { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public string? Radius { get; set; }
    [Parameter] public string? Width { get; set; }

    protected override string RootElementClass => "bit-shm";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Background is { } b ? $"bit-shm-bg-{Lower(b)}" : null);

    protected override void RegisterCssStyles()
    {
        // Each style is emitted only when its string passes HasValue(true); values are used as
        // given, so they must carry CSS units.
        StyleBuilder.Register(() => Height.HasValue(true) ? $"height:{Height}" : null)
                    .Register(() => Width.HasValue(true) ? $"width:{Width}" : null)
                    .Register(() => Radius.HasValue(true) ? $"border-radius:{Radius}" : null);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        builder.AddAttribute(8, "role", "status");
        builder.AddAttribute(9, "aria-busy", "true");
        // An explicit AriaLabel takes precedence over Label.
        builder.AddAttribute(10, "aria-label", AriaLabel ?? Label);
        builder.CloseElement();
    }
}
