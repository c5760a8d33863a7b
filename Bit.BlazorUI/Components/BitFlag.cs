namespace Bit.BlazorUI;

/// <summary>The flag of a country or region, drawn as its Unicode regional-indicator pair.</summary>
public class BitFlag : BitComponentBase
{
    /// <summary>The ISO 3166-1 alpha-2 code of the country or region.</summary>
    [Parameter] public string? Iso2 { get; set; }

    protected override string RootElementClass => "bit-flg";

    /// <summary>A letter A-Z maps to U+1F1E6..U+1F1FF; two of them make the flag.</summary>
    public static string? ToEmoji(string? iso2)
    {
        if (iso2 is not { Length: 2 } || iso2.All(char.IsAsciiLetter) is false) return null;

        return string.Concat(iso2.ToUpperInvariant().Select(c => char.ConvertFromUtf32(0x1F1E6 + (c - 'A'))));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "span");
        builder.AddAttribute(8, "role", "img");
        builder.AddAttribute(9, "aria-label", AriaLabel ?? Iso2?.ToUpperInvariant());
        builder.AddContent(10, ToEmoji(Iso2));
        builder.CloseElement();
    }
}
