/*
 * Renders an img with size, fit and rounding from its parameters. When the browser reports a load
 * error and an ErrorTemplate is given, the template is rendered in place of the image for that
 * Src.
 */
namespace Bit.BlazorUI;

/// <summary>An image of a given size and fit; <see cref="ErrorTemplate"/> stands in its place when it fails to load.</summary>
public class BitImage : BitComponentBase
{
    /// <summary>
    /// The Src that last raised onerror. The error view is tied to this value, not to a flag.
    /// </summary>
    private string? _failedSrc;

    [Parameter] public string? Alt { get; set; }
    [Parameter] public RenderFragment? ErrorTemplate { get; set; }
    [Parameter] public string? Height { get; set; }
    [Parameter] public BitImageFit? ImageFit { get; set; }
    [Parameter] public bool Rounded { get; set; }
    [Parameter] public string? Src { get; set; }
    [Parameter] public string? Width { get; set; }

    protected override string RootElementClass => "bit-img";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Rounded ? "bit-img-rnd" : null);

    protected override void RegisterCssStyles()
    {
        // Width and Height go in as given, so they must carry their own CSS units.
        StyleBuilder.Register(() => Width.HasValue(true) ? $"width:{Width}" : null)
                    .Register(() => Height.HasValue(true) ? $"height:{Height}" : null)
                    .Register(() => ImageFit switch
                    {
                        BitImageFit.CenterContain => "object-fit:contain;object-position:center",
                        BitImageFit.CenterCover => "object-fit:cover;object-position:center",
                        _ => null
                    });
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The template shows only while Src still equals the failed one, so setting a new Src
        // renders an img again and retries. Without an ErrorTemplate, the failed img stays.
        if (ErrorTemplate is not null && _failedSrc is not null && _failedSrc == Src)
        {
            builder.AddContent(12, ErrorTemplate);
            return;
        }

        OpenRoot(builder, "img");
        builder.AddAttribute(8, "src", Src);
        // A null Alt renders alt="", which marks the image as decorative instead of leaving alt
        // out.
        builder.AddAttribute(9, "alt", Alt ?? string.Empty);
        builder.AddAttribute(10, "loading", "lazy");
        // The callback is created with this component as its receiver, so the component re-renders
        // after recording the failure and the check above can swap in the template.
        builder.AddAttribute(11, "onerror", EventCallback.Factory.Create(this, () => _failedSrc = Src));
        builder.CloseElement();
    }
}
