using System.Collections.Concurrent;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Measures and outlines text with fonts read by <see cref="BraretorFontFile"/>: paragraphs split at
/// line feeds and wrapped to the style's <see cref="BraretorTextStyle.MaxWidth"/>, each line
/// reordered by <see cref="BraretorBidiParagraph"/> and shaped by <see cref="BraretorTextShaper"/>.
/// It starts with the bundled DejaVu Sans; <see cref="AddFont"/> appends to the fallback chain.
/// Bold and italic are synthesized (the outline widened, slanted).
/// </summary>
public sealed class BraretorFontTextRasterizer : IBraretorTextRasterizer
{
    /// <summary>The name the bundled font is embedded under in this assembly.</summary>
    internal const string BundledFontResource = "Bit.Braretor.Fonts.DejaVuSans.ttf";

    private static readonly Lazy<BraretorFontFile?> Bundled = new(LoadBundledFont);

    private readonly List<BraretorFontFile> _fonts = [];
    private readonly ConcurrentDictionary<(BraretorFontFile Font, ushort Glyph), BraretorGlyphOutline> _outlines = [];

    public BraretorFontTextRasterizer()
    {
        if (Bundled.Value is { } font) _fonts.Add(font);
    }

    /// <summary>Whether any font is loaded, so that text can be drawn at all.</summary>
    public bool HasFonts => _fonts.Count > 0;

    /// <summary>Appends a font to the fallback chain, for the scalars the fonts before it lack.</summary>
    public void AddFont(BraretorFontFile font)
    {
        ArgumentNullException.ThrowIfNull(font);
        _fonts.Add(font);
    }

    public BraretorTextMetrics Measure(string text, BraretorTextStyle style)
    {
        var lines = Layout(text, style);
        if (lines.Count == 0) return default;
        var width = lines.Max(static l => l.Shaped.Width);
        return new BraretorTextMetrics(width, lines.Count * style.FontSize * style.LineHeight, lines[0].Shaped.Ascent, lines[^1].Shaped.Descent, lines.Count);
    }

    public BraretorVectorPath? GetTextPath(string text, Vector2 origin, BraretorTextStyle style)
    {
        var lines = Layout(text, style);
        if (lines.Count == 0) return null;
        var width = lines.Max(static l => l.Shaped.Width);
        var builder = new BraretorPathBuilder();
        var glyphBuilder = new BraretorPathBuilder();
        for (var index = 0; index < lines.Count; index++)
        {
            var (line, rtl) = lines[index];
            // Start and End follow the paragraph's direction, so right-to-left text starts at the right.
            var x = origin.X + ((style.Alignment, rtl) switch
            {
                (BraretorTextAlignment.Center, _) => (width - line.Width) / 2,
                (BraretorTextAlignment.End, false) or (BraretorTextAlignment.Start, true) => width - line.Width,
                _ => 0F,
            });
            var y = origin.Y + index * style.FontSize * style.LineHeight;
            foreach (var glyph in line.Glyphs)
            {
                var scale = style.FontSize / glyph.Font.UnitsPerEm;
                var outline = Outline(glyph.Font, glyph.Glyph);
                if (outline.IsEmpty) continue;
                // Design units point up; the slant of a synthesized italic leans the top to the right.
                var transform = new Matrix3x2(scale, 0, style.Italic ? 0.2F * scale : 0, -scale, x + glyph.X, y + glyph.Y);
                outline.AddTo(glyphBuilder, transform);
                var path = glyphBuilder.Build();
                glyphBuilder = new BraretorPathBuilder();
                builder.AddPath(style.Bold ? Embolden(path, style.FontSize / 40) : path);
            }
        }

        return builder.Build();
    }

    // Previews and full renders may draw at the same time, so the outline cache is concurrent.
    private BraretorGlyphOutline Outline(BraretorFontFile font, ushort glyph) =>
        _outlines.GetOrAdd((font, glyph), static key => key.Font.GetGlyphOutline(key.Glyph));

    /// <summary>Shapes the text into lines: one or more per paragraph, each with its paragraph's direction.</summary>
    private List<(BraretorShapedLine Shaped, bool Rtl)> Layout(string text, BraretorTextStyle style)
    {
        var lines = new List<(BraretorShapedLine, bool)>();
        if (string.IsNullOrEmpty(text) || _fonts.Count == 0 || !(style.FontSize > 0)) return lines;
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            var codePoints = BraretorTextShaper.CodePoints(paragraph);
            var bidi = BraretorBidiParagraph.Create(codePoints);
            foreach (var (start, end) in Wrap(codePoints, bidi, style))
            {
                var levels = bidi.GetLineLevels(start, end);
                var shaped = BraretorTextShaper.LayoutLine(_fonts, codePoints, levels, start, end, style.FontSize, style.LetterSpacing);
                lines.Add((shaped, bidi.ParagraphLevel == 1));
            }
        }

        return lines;
    }

    /// <summary>
    /// Breaks a paragraph into lines no wider than MaxWidth, after the last space that fits; a word
    /// wider than the line is broken where it overflows. Spaces at a break belong to no line.
    /// </summary>
    private List<(int Start, int End)> Wrap(int[] codePoints, BraretorBidiParagraph bidi, BraretorTextStyle style)
    {
        var count = codePoints.Length;
        if (style.MaxWidth is not ({ } maxWidth and > 0) || count == 0) return [(0, count)];
        var advances = BraretorTextShaper.MeasureAdvances(_fonts, codePoints, bidi.GetLineLevels(0, count), 0, count, style.FontSize, style.LetterSpacing);
        bool IsSpace(int i) => BraretorUnicodeData.GetBidiClass(codePoints[i]) == BraretorBidiClass.WS;

        var ranges = new List<(int, int)>();
        var start = 0;
        while (start < count)
        {
            int end = start, lastSpace = -1;
            var width = 0F;
            for (; end < count; end++)
            {
                if (IsSpace(end)) lastSpace = end;
                else if (width + advances[end] > maxWidth && end > start) break;
                width += advances[end];
            }

            if (end < count && lastSpace > start) end = lastSpace;
            var lineEnd = end;
            while (end < count && lineEnd > start && IsSpace(lineEnd - 1)) lineEnd--;
            ranges.Add((start, lineEnd));
            start = end;
            while (start < count && IsSpace(start)) start++;
        }

        return ranges;
    }

    /// <summary>
    /// Widens a glyph's outline by moving every point outward by <paramref name="strength"/> along
    /// the bisector of its two edges. The outer contour (the largest) tells which side is outward;
    /// holes turn the other way, so the same side shrinks them.
    /// </summary>
    private static BraretorVectorPath Embolden(BraretorVectorPath path, float strength)
    {
        static float Area(Vector2[] c)
        {
            var area = 0F;
            for (var i = 0; i < c.Length; i++) area += c[i].X * c[(i + 1) % c.Length].Y - c[(i + 1) % c.Length].X * c[i].Y;
            return area;
        }

        var outer = path.Contours.MaxBy(static c => MathF.Abs(Area(c)));
        if (outer is null) return path;
        var side = Area(outer) >= 0 ? strength : -strength;
        var builder = new BraretorPathBuilder();
        foreach (var contour in path.Contours)
        {
            var moved = new Vector2[contour.Length];
            for (var i = 0; i < contour.Length; i++)
            {
                var point = contour[i];
                var before = Vector2.Normalize(point - contour[(i + contour.Length - 1) % contour.Length]);
                var after = Vector2.Normalize(contour[(i + 1) % contour.Length] - point);
                var n1 = float.IsNaN(before.X) ? Vector2.Zero : new Vector2(before.Y, -before.X);
                var n2 = float.IsNaN(after.X) ? Vector2.Zero : new Vector2(after.Y, -after.X);
                var bisector = n1 + n2;
                if (bisector.LengthSquared() < 1e-6F)
                {
                    moved[i] = point;
                    continue;
                }

                bisector = Vector2.Normalize(bisector);
                var reach = MathF.Max(Vector2.Dot(bisector, n1 == Vector2.Zero ? n2 : n1), 0.3F);
                moved[i] = point + bisector * (side / reach);
            }

            builder.AddPolygon(moved);
        }

        return builder.Build();
    }

    private static BraretorFontFile? LoadBundledFont()
    {
        using var stream = typeof(BraretorFontTextRasterizer).Assembly.GetManifestResourceStream(BundledFontResource);
        if (stream is null) return null;
        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        return new BraretorFontFile(data);
    }
}
