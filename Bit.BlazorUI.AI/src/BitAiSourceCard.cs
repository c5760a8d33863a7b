using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BlazorUI;

/// <summary>
/// A single citation source card showing the citation number, title, favicon and site label.
/// </summary>
public partial class BitAiSourceCard : BitAiComponentBase
{
    // Cached callback for performance
    private readonly EventCallback<MouseEventArgs> _onCardClick;

    public BitAiSourceCard()
    {
        // The callback is built once here so each render passes the same delegate instead of
        // allocating a new one; the razor markup only hands it to the card when OnActivate has a
        // delegate.
        _onCardClick = EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnCardClick);
    }

    /// <summary>
    /// The cascading values from the closest <see cref="BitAiSourceCardParams"/> component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiSourceCard")]
    public BitAiSourceCardParams? CascadingParameters { get; set; }

    /// <summary>
    /// The custom CSS classes for different parts of the component.
    /// </summary>
    [Parameter, ResetClassBuilder]
    public BitAiSourceCardClassStyles? Classes { get; set; }

    /// <summary>
    /// The citation number shown on the card; null or int.MaxValue hides it.
    /// </summary>
    [Parameter]
    public int? Number { get; set; }

    /// <summary>
    /// The callback that is called when the user activates the card. When omitted, the card
    /// renders as a link to the source's http(s) URL.
    /// </summary>
    [Parameter]
    public EventCallback<BitAiCitationSource> OnActivate { get; set; }

    /// <summary>
    /// The citation source to display.
    /// </summary>
    [Parameter, EditorRequired]
    public BitAiCitationSource Source { get; set; } = default!;

    /// <summary>
    /// The custom CSS styles for different parts of the component.
    /// </summary>
    [Parameter, ResetStyleBuilder]
    public BitAiSourceCardClassStyles? Styles { get; set; }

    /// <summary>
    /// The CSS class of the root element.
    /// </summary>
    protected override string RootElementClass => "bit-aisrc";

    /// <summary>
    /// Registers the names of all CSS Classes to their relevant slots/parts.
    /// </summary>
    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    /// <summary>
    /// Registers the values of all CSS Styles to their relevant slots/parts.
    /// </summary>
    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        base.OnParametersSet();
    }

    /// <summary>Only http(s) URLs may be rendered as a link target (never javascript:).</summary>
    internal static string? SafeUrl(string? url)
    {
        // Relative URLs, unparsable text and every scheme other than http and https (javascript:,
        // data:, file:) yield null, so no link is rendered for them.
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return null;
        }

        // The trimmed input string is returned rather than the parsed Uri, so the value keeps its
        // original spelling with only surrounding whitespace removed.
        return url!.Trim();
    }

    /// <summary>Only http(s) URLs or safe inline image data URIs (never SVG) may be used as a favicon source.</summary>
    internal static string? SafeIconUrl(string? url)
    {
        var safeUrl = SafeUrl(url);
        // An http(s) URL wins; only after that are inline data images considered.
        if (safeUrl != null) return safeUrl;

        var trimmed = url?.Trim();
        // Any data URI naming svg anywhere is rejected, case-insensitively, so
        // "data:image/svg+xml" and "data:image/SVG" both yield null; "data:image/png;base64,..."
        // passes.
        return trimmed != null
            && trimmed.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
            && !trimmed.Contains("svg", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : null;
    }

    private static string? HostOf(string? url)
    {
        var safe = SafeUrl(url);
        // Only a URL that passed SafeUrl supplies a host, so a javascript: address never becomes
        // the site label.
        return safe != null && Uri.TryCreate(safe, UriKind.Absolute, out var uri) ? uri.Host : null;
    }

    private async Task HandleOnCardClick()
    {
        // A disabled card reports no activation even when the click still reaches this handler.
        if (Disabled) return;

        await OnActivate.InvokeAsync(Source);
    }
}
