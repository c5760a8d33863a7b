using System.Globalization;

namespace Bit.Blow;

/// <summary>
/// What <see cref = "BitBlow.InjectMarkerDefs"/> needs to mint an edge marker.
/// </summary>
public readonly record struct BlowMarkerSpec(BlowMarkerType Type, string? Color, double Width, double Height)
{
    /// <summary>
    /// The <c>&lt;marker id=&gt;</c> body; the host adds its own prefix.
    /// A concrete <see cref = "Color"/> gets its own marker in its own color; a null Color
    /// keys by the fallback color when one is set, otherwise like-shaped markers share one.
    /// </summary>
    public string Key
    {
        get
        {
            var inv = CultureInfo.InvariantCulture;
            // Width and height use invariant "0.##", so 1.005 and 1.0 both print "1" and share a
            // marker.
            return string.Create(inv, $"{(Type == BlowMarkerType.ArrowClosed ? "c" : "o")}-{Sanitize(Color)}{(Color == null && FallbackColor != null ? "-f" + Sanitize(FallbackColor) : "")}-{Width.ToString("0.##", inv)}-{Height.ToString("0.##", inv)}");
        }
    }

    /// <summary>Color used when Color is null.</summary>
    internal string? FallbackColor { get; init; }

    /// <summary>Inline style for a marker without a concrete color: the fallback paint, then <c>context-stroke</c>.</summary>
    internal string? FallbackStyle
    {
        get
        {
            if (Color != null)
            {
                return null;
            }

            var fallback = FallbackColor ?? "var(--bit-blow-edge-stroke)";
            // The fallback paint comes first so a renderer that ignores context-stroke keeps it;
            // one that supports it overrides it.
            return Type == BlowMarkerType.ArrowClosed
                ? $"fill:{fallback};stroke:{fallback};fill:context-stroke;stroke:context-stroke"
                : $"stroke:{fallback};stroke:context-stroke";
        }
    }
    /// <summary>The paint value for the marker's shape: its concrete color, or <c>context-stroke</c> for the default.</summary>
    public string Paint => Color ?? "context-stroke";

    private static string Sanitize(string? color)
    {
        if (string.IsNullOrEmpty(color))
        {
            // "d" cannot come from a real color, since an escaped color always contains '_' or at
            // least one letter or digit.
            return "d";
        }

        var sb = new System.Text.StringBuilder();
        foreach (var ch in color)
        {
            if (char.IsAsciiLetterOrDigit(ch))
            {
                _ = sb.Append(ch);
            }
            else
            {
                // Each non-alphanumeric character becomes '_' plus its code, e.g. '#' becomes
                // "_35", so distinct colors keep distinct keys.
                _ = sb.Append('_').Append(((int)ch).ToString(CultureInfo.InvariantCulture));
            }
        }

        return sb.ToString();
    }
}
