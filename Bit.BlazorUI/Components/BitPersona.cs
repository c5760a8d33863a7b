/*
 * Shows a person as a round coin, an optional presence dot and name texts. The coin shows a custom
 * template if given, otherwise the image, otherwise initials taken from PrimaryText. The coin
 * becomes a button only when OnImageClick has a handler; that button also gets the overlay text
 * and the Disabled check. Size and CoinVariant become modifier classes.
 */
namespace Bit.BlazorUI;

/// <summary>A person: a round picture (or initials / a custom coin), a presence dot and the name texts.</summary>
public class BitPersona : BitComponentBase
{
    [Parameter] public BitPersonaClassStyles? Classes { get; set; }
    [Parameter] public RenderFragment? CoinTemplate { get; set; }
    [Parameter] public BitVariant? CoinVariant { get; set; }
    [Parameter] public string? ImageOverlayText { get; set; }
    [Parameter] public string? ImageUrl { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnImageClick { get; set; }
    [Parameter] public BitPersonaPresence Presence { get; set; }
    [Parameter] public string? PrimaryText { get; set; }
    [Parameter] public string? SecondaryText { get; set; }
    /// <summary>One of <see cref="BitPersonaSize"/>.</summary>
    [Parameter] public string? Size { get; set; }

    protected override string RootElementClass => "bit-prs";

    protected override void RegisterCssClasses()
    {
        // The raw Size string is placed into the class name, so it must match one of the defined
        // size names.
        ClassBuilder.Register(() => Size.HasValue(true) ? $"bit-prs-{Size}" : null)
                    .Register(() => CoinVariant is { } v ? $"bit-prs-coin-{Lower(v)}" : null);
    }

    private static string Initials(string? name)
        => string.Concat((name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));

    private async Task HandleOnImageClick(MouseEventArgs e)
    {
        // Also checked here, besides the disabled attribute, so a disabled persona never raises
        // the event.
        if (Disabled) return;
        await OnImageClick.InvokeAsync(e);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        // Without a handler the coin is a plain div, so it is neither focusable nor announced as a
        // control.
        var clickable = OnImageClick.HasDelegate;
        builder.OpenElement(8, clickable ? "button" : "div");
        builder.AddAttribute(9, "class", "bit-prs-coin");
        if (clickable)
        {
            builder.AddAttribute(10, "type", "button");
            // The button is named by the overlay text if present, otherwise by the primary text.
            builder.AddAttribute(11, "aria-label", ImageOverlayText ?? PrimaryText);
            builder.AddAttribute(12, "disabled", Disabled);
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnImageClick));
        }
        // The custom template takes priority over the image, and the image takes priority over the
        // initials.
        if (CoinTemplate is not null)
        {
            builder.AddContent(14, CoinTemplate);
        }
        else if (ImageUrl.HasValue(true))
        {
            builder.OpenElement(15, "img");
            builder.AddAttribute(16, "src", ImageUrl);
            // The alt text falls back to an empty string, which marks the image as decorative when
            // there is no name.
            builder.AddAttribute(17, "alt", PrimaryText ?? string.Empty);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "bit-prs-ini");
            // Hidden from assistive technology because the same name appears in the details text.
            builder.AddAttribute(20, "aria-hidden", "true");
            builder.AddContent(21, Initials(PrimaryText));
            builder.CloseElement();
        }
        // Overlay text is drawn only on a clickable coin.
        if (ImageOverlayText.HasValue(true) && clickable)
        {
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "bit-prs-ovl");
            builder.AddContent(24, ImageOverlayText);
            builder.CloseElement();
        }
        if (Presence != BitPersonaPresence.None)
        {
            builder.OpenElement(25, "span");
            // The presence state is announced by its enum name, and None draws no dot at all.
            builder.AddAttribute(26, "class", $"bit-prs-pre bit-prs-{Lower(Presence)}");
            builder.AddAttribute(27, "role", "img");
            builder.AddAttribute(28, "aria-label", Presence.ToString());
            builder.CloseElement();
        }
        builder.CloseElement();
        // When only SecondaryText is set, the primary div is still rendered, empty, above it.
        if (PrimaryText.HasValue(true) || SecondaryText.HasValue(true))
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", Join("bit-prs-dtl", Classes?.DetailsContainer));
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "bit-prs-ptx");
            builder.AddContent(33, PrimaryText);
            builder.CloseElement();
            if (SecondaryText.HasValue(true))
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "bit-prs-stx");
                builder.AddContent(36, SecondaryText);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

public class BitPersonaClassStyles
{
    public string? Root { get; set; }
    public string? DetailsContainer { get; set; }
}
