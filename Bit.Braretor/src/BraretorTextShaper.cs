using System.Text;

namespace Bit.Braretor;

/// <summary>Text shaping and bidirectional reordering for the label builder.</summary>
/// <remarks>
/// Horizontal advances come from the font, with kerning from GPOS or, without it, the
/// legacy <c>kern</c> table; context and ligature substitutions come from GSUB. Script tags
/// cover Latin, Greek, Cyrillic, Hebrew, and Arabic with joining; other scripts use <c>DFLT</c>.
/// </remarks>
internal static class BraretorTextShaper
{
    /// <summary>The substitutions run for Arabic; ccmp and locl run ahead of the joining features.</summary>
    private static readonly (uint Tag, uint Mask)[] ArabicSubstitutions =
    [
        (BraretorOpenTypeLayout.Tag("ccmp"), 1),
        (BraretorOpenTypeLayout.Tag("locl"), 1),
        (BraretorOpenTypeLayout.Tag("isol"), 2),
        (BraretorOpenTypeLayout.Tag("fina"), 4),
        (BraretorOpenTypeLayout.Tag("medi"), 8),
        (BraretorOpenTypeLayout.Tag("init"), 16),
        (BraretorOpenTypeLayout.Tag("rlig"), 1),
        (BraretorOpenTypeLayout.Tag("rclt"), 1),
        (BraretorOpenTypeLayout.Tag("calt"), 1),
        (BraretorOpenTypeLayout.Tag("liga"), 1),
        (BraretorOpenTypeLayout.Tag("mset"), 1),
    ];

    /// <summary>The substitutions run for every other script.</summary>
    private static readonly (uint Tag, uint Mask)[] Substitutions =
    [
        (BraretorOpenTypeLayout.Tag("ccmp"), 1),
        (BraretorOpenTypeLayout.Tag("locl"), 1),
        (BraretorOpenTypeLayout.Tag("rlig"), 1),
        (BraretorOpenTypeLayout.Tag("rclt"), 1),
        (BraretorOpenTypeLayout.Tag("calt"), 1),
        (BraretorOpenTypeLayout.Tag("liga"), 1),
        (BraretorOpenTypeLayout.Tag("clig"), 1),
    ];

    /// <summary>The positioning features run in order after substitution.</summary>
    private static readonly (uint Tag, uint Mask)[] Positioning =
    [
        (BraretorOpenTypeLayout.Tag("kern"), 1),
        (BraretorOpenTypeLayout.Tag("mark"), 1),
        (BraretorOpenTypeLayout.Tag("mkmk"), 1),
        (BraretorOpenTypeLayout.Tag("dist"), 1),
    ];

    /// <summary>Decodes a string to its Unicode scalar values.</summary>
    /// <param name="text">The text.</param>
    /// <returns>One value per scalar; an unpaired surrogate becomes U+FFFD.</returns>
    public static int[] CodePoints(string text)
    {
        List<int> codePoints = new(text.Length);

        foreach (var rune in text.EnumerateRunes())
        {
            // Rune enumeration yields U+FFFD for an unpaired surrogate, so every entry is a valid
            // scalar.
            codePoints.Add(rune.Value);
        }

        return codePoints.ToArray();
    }

    /// <summary>Shapes and reorders the logical range <c>[start, end)</c> of a paragraph.</summary>
    /// <param name="fonts">The chain in declared order; the first supplies the minimum vertical metrics.</param>
    /// <param name="codePoints">The paragraph's scalars.</param>
    /// <param name="levels">The resolved embedding level of each scalar.</param>
    /// <param name="start">The first logical index of the line.</param>
    /// <param name="end">One past the last logical index of the line.</param>
    /// <param name="fontSize">The em size in pixels.</param>
    /// <param name="letterSpacing">Tracking in pixels, applied after each advancing glyph.</param>
    /// <returns>The line, positioned relative to its baseline origin.</returns>
    public static BraretorShapedLine LayoutLine(
        IReadOnlyList<BraretorFontFile> fonts, int[] codePoints, ReadOnlySpan<byte> levels,
        int start, int end, float fontSize, float letterSpacing)
    {
        var runs = Itemize(fonts, codePoints, levels, start, end);

        // The chain's first font sets the starting vertical metrics; each run's font may raise them.
        var primary = fonts[0];
        var ascent = primary.Ascender * fontSize / primary.UnitsPerEm;
        // Font descenders are negative in design units, so the value is negated to a positive
        // pixel count. For example, a descender of -200 at 1000 units per em and a 20px size gives
        // 4px.
        var descent = -primary.Descender * fontSize / primary.UnitsPerEm;

        if (runs.Count == 0)
        {
            // An empty line still reports the primary font's ascent and descent, so its height is
            // not zero.
            return new BraretorShapedLine([], 0f, ascent, descent);
        }

        var levelArray = new byte[runs.Count];

        for (var i = 0; i < runs.Count; i++)
        {
            levelArray[i] = runs[i].Level;
        }

        // Runs are reordered by their embedding levels only. The shaping inside each run stays in
        // logical order.
        var order = BraretorBidiParagraph.GetVisualOrder(levelArray);
        var glyphs = new List<BraretorPlacedGlyph>();
        var pen = 0f;
        var trailingAdvance = 0f;

        foreach (var runIndex in order)
        {
            var run = runs[runIndex];
            var font = run.Font;
            var scale = fontSize / font.UnitsPerEm;
            ascent = Math.Max(ascent, font.Ascender * scale);
            descent = Math.Max(descent, -font.Descender * scale);

            var runGlyphs = ShapeRun(
                font, codePoints, run.Start, run.End, run.Script,
                (run.Level & 1) == 1).AsSpan();

            // Arabic letters join to one another, so tracking would break the connections; Arabic
            // runs get no extra spacing.
            var spacing = run.Script == BraretorUnicodeScript.Arabic ? 0f : letterSpacing;

            // Lay out the base glyphs along the pen; marks are placed against their bases afterwards.
            var positions = new (float X, float Y)[runGlyphs.Length];
            var rtl = (run.Level & 1) == 1;

            for (var index = 0; index < runGlyphs.Length; index++)
            {
                // Shaped glyphs come back in logical order. An RTL run walks them from the end so
                // the pen still moves left to right across the screen.
                var at = rtl ? runGlyphs.Length - 1 - index : index;
                ref var glyph = ref runGlyphs[at];

                if (glyph.AttachTo < 0)
                {
                    // The offsets point upward in font units, but pixel Y grows downward, so the Y
                    // offset is negated.
                    positions[at] = (pen + (glyph.XOffset * scale), -glyph.YOffset * scale);

                    if (!glyph.Hidden)
                    {
                        pen += glyph.XAdvance * scale;

                        // Tracking follows only glyphs that advance: a combining mark's zero advance
                        // must leave the run's total width unchanged.
                        if (glyph.XAdvance != 0)
                        {
                            pen += spacing;
                            // This records the tracking added after the most recent advancing
                            // glyph, so the width can drop it. For example, three 10px glyphs with
                            // 2px tracking leave the pen at 36, and the width is 34.
                            trailingAdvance = spacing;
                        }
                    }
                }
            }

            // Attach each mark to its base once the bases sit in the pen; a chained attachment
            // resolves recursively.
            for (var index = 0; index < runGlyphs.Length; index++)
            {
                // Marks are resolved only after every base in the run has its pen position,
                // because a mark may attach to a base that comes later in the loop.
                if (runGlyphs[index].AttachTo >= 0)
                {
                    positions[index] = MarkPosition(runGlyphs, positions, index, scale);
                }
            }

            for (var index = 0; index < runGlyphs.Length; index++)
            {
                var at = rtl ? runGlyphs.Length - 1 - index : index;

                if (!runGlyphs[at].Hidden)
                {
                    glyphs.Add(new(font, runGlyphs[at].Glyph, positions[at].X, positions[at].Y));
                }
            }
        }

        // Trailing tracking is not part of the visual extent.
        var width = Math.Max(0f, pen - trailingAdvance);

        return new(glyphs.ToArray(), width, ascent, descent);
    }

    /// <summary>Measures each logical scalar's advance after shaping and positioning.</summary>
    /// <param name="fonts">The font chain.</param>
    /// <param name="codePoints">The paragraph's scalars.</param>
    /// <param name="levels">The resolved embedding levels.</param>
    /// <param name="start">The first logical index.</param>
    /// <param name="end">One past the last logical index.</param>
    /// <param name="fontSize">The em size in pixels.</param>
    /// <param name="letterSpacing">Tracking in pixels.</param>
    /// <returns>One advance per scalar, logically indexed; marks and default-ignorable scalars are zero.</returns>
    public static float[] MeasureAdvances(
        IReadOnlyList<BraretorFontFile> fonts, int[] codePoints, ReadOnlySpan<byte> levels,
        int start, int end, float fontSize, float letterSpacing)
    {
        // The array spans the whole paragraph so callers can index it logically. Entries outside
        // the start to end range stay zero.
        var advances = new float[codePoints.Length];

        foreach (var run in Itemize(fonts, codePoints, levels, start, end))
        {
            var scale = fontSize / run.Font.UnitsPerEm;
            var spacing = run.Script == BraretorUnicodeScript.Arabic ? 0f : letterSpacing;

            foreach (ref var glyph in ShapeRun(
                run.Font, codePoints, run.Start, run.End, run.Script,
                (run.Level & 1) == 1).AsSpan())
            {
                if (glyph.AttachTo < 0 && !glyph.Hidden && glyph.XAdvance != 0)
                {
                    // Substitution can change a glyph's cluster, so the cluster is clamped into
                    // the run to keep the write inside it. A ligature's whole advance, tracking
                    // included, lands on one scalar and the scalars it absorbed stay at zero.
                    advances[Math.Clamp(glyph.Cluster, run.Start, run.End - 1)] +=
                        (glyph.XAdvance * scale) + spacing;
                }
            }
        }

        return advances;
    }

    /// <summary>Resolves a mark's pen position, descending any chain of attachments.</summary>
    /// <param name="glyphs">The shaped run.</param>
    /// <param name="positions">The run's already-laid-out pen positions.</param>
    /// <param name="i">The mark to position.</param>
    /// <param name="scale">The design-unit to pixel scale of the run's font.</param>
    /// <param name="depth">The recursion limit, guarding against a malformed attachment cycle.</param>
    /// <returns>The mark's pen position.</returns>
    private static (float X, float Y) MarkPosition(
        Span<BraretorShapingGlyph> glyphs, (float X, float Y)[] positions, int i, float scale, int depth = 0)
    {
        ref var glyph = ref glyphs[i];
        var baseIndex = glyph.AttachTo;
        // The depth cap of 16 and the check that the base does not point straight back at this
        // mark both end the recursion. When either stops it, the mark is placed against the base's
        // own pen position, so a malformed attachment cycle still yields a finite position.
        var basePosition = depth < 16 && glyphs[baseIndex].AttachTo >= 0 && glyphs[baseIndex].AttachTo != i
            ? MarkPosition(glyphs, positions, baseIndex, scale, depth + 1)
            : positions[baseIndex];

        return (basePosition.X + ((glyph.AttachDx + glyph.XOffset) * scale),
                basePosition.Y - ((glyph.AttachDy + glyph.YOffset) * scale));
    }

    /// <summary>Splits a logical range into runs that share a font, script, and embedding level.</summary>
    /// <param name="fonts">The font chain.</param>
    /// <param name="codePoints">The paragraph's scalars.</param>
    /// <param name="levels">The resolved embedding levels.</param>
    /// <param name="start">The first logical index.</param>
    /// <param name="end">One past the last logical index.</param>
    /// <returns>The runs in logical order; default-ignorable scalars keep the preceding scalar's font.</returns>
    private static List<Run> Itemize(
        IReadOnlyList<BraretorFontFile> fonts, int[] codePoints, ReadOnlySpan<byte> levels, int start, int end)
    {
        var runs = new List<Run>();
        // An empty or inverted range produces no runs.
        var count = end - start;

        if (count <= 0)
        {
            return runs;
        }

        var fontAt = new BraretorFontFile[count];
        var scriptAt = new BraretorUnicodeScript[count];

        BraretorFontFile? previousFont = null;
        var previousScript = BraretorUnicodeScript.Common;

        for (var i = 0; i < count; i++)
        {
            var codePoint = codePoints[start + i];
            var script = BraretorUnicodeData.GetScript(codePoint);
            var neutral = script is BraretorUnicodeScript.Common or BraretorUnicodeScript.Inherited;

            // A neutral prefers the font already carrying its run so a space does not split
            // a word shaped by a fallback.
            BraretorFontFile font;

            // This look-ahead runs only while no font has been chosen yet, that is, for neutrals
            // at the start of the line.
            if (neutral && previousFont is null)
            {
                // Look ahead to the first scripted scalar: a prefix that one font covers keeps a
                // shared neutral prefix in a single run.
                for (var next = i + 1; next < count; next++)
                {
                    var nextCodePoint = codePoints[start + next];
                    var nextScript = BraretorUnicodeData.GetScript(nextCodePoint);

                    if (nextScript != BraretorUnicodeScript.Common && nextScript != BraretorUnicodeScript.Inherited)
                    {
                        var nextFont = FirstWithGlyph(fonts, nextCodePoint);

                        // The scripted scalar's font is adopted only if it also covers this
                        // neutral or the neutral is invisible. Otherwise the neutral falls through
                        // to the ordinary chain lookup.
                        if (nextFont is not null && (nextFont.HasGlyph(codePoint) || IsInvisible(codePoint)))
                        {
                            previousFont = nextFont;
                        }

                        // The script is recorded even when the font is not adopted, so leading
                        // neutrals take the script of the first scripted scalar.
                        previousScript = nextScript;
                        break;
                    }
                }
            }

            if (previousFont is not null
                && (IsInvisible(codePoint) || IsMark(codePoint) || (neutral && previousFont.HasGlyph(codePoint))))
            {
                font = previousFont;
            }
            else
            {
                // If no font in the chain carries the scalar, it keeps the previous font, or the
                // primary font at the start. It then shapes as that font's missing glyph.
                font = FirstWithGlyph(fonts, codePoint) ?? previousFont ?? fonts[0];
            }

            fontAt[i] = font;
            // A neutral takes the script of the scalar before it. At the start of the line it
            // takes the script the look-ahead found, and Common if there is none.
            scriptAt[i] = neutral ? previousScript : script;
            previousFont = font;

            if (!neutral)
            {
                previousScript = script;
            }
        }

        var runStart = 0;

        // The loop runs one step past the last scalar so that the final run is always flushed.
        for (var i = 1; i <= count; i++)
        {
            if (i < count
                && ReferenceEquals(fontAt[i], fontAt[runStart])
                && scriptAt[i] == scriptAt[runStart]
                && levels[i] == levels[runStart])
            {
                continue;
            }

            runs.Add(new(start + runStart, start + i, fontAt[runStart], scriptAt[runStart], levels[runStart]));
            runStart = i;
        }

        return runs;
    }

    /// <summary>Selects the first font in the chain carrying a glyph for a scalar.</summary>
    /// <param name="fonts">The font chain in declared order.</param>
    /// <param name="codePoint">The scalar.</param>
    /// <returns>The carrying font, or <see langword="null"/> when none carries it.</returns>
    private static BraretorFontFile? FirstWithGlyph(IReadOnlyList<BraretorFontFile> fonts, int codePoint)
    {
        foreach (var font in fonts)
        {
            if (font.HasGlyph(codePoint))
            {
                return font;
            }
        }

        return null;
    }

    /// <summary>Returns whether a scalar renders as nothing on its own.</summary>
    /// <param name="codePoint">The scalar.</param>
    /// <returns><see langword="true"/> for the generated default-ignorable set.</returns>
    private static bool IsInvisible(int codePoint) => BraretorUnicodeData.IsDefaultIgnorable(codePoint);

    /// <summary>Returns whether a scalar is a combining mark.</summary>
    /// <param name="codePoint">The scalar.</param>
    /// <returns><see langword="true"/> for the combining mark general categories.</returns>
    private static bool IsMark(int codePoint)
    {
        // Surrogates and out-of-range values are rejected first because the Rune constructor
        // throws on them.
        if (!Rune.IsValid(codePoint))
        {
            return false;
        }

        var category = Rune.GetUnicodeCategory(new(codePoint));

        return category == System.Globalization.UnicodeCategory.NonSpacingMark
            || category == System.Globalization.UnicodeCategory.SpacingCombiningMark
            || category == System.Globalization.UnicodeCategory.EnclosingMark;
    }

    /// <summary>Selects the OpenType script a substitution run assigns.</summary>
    /// <param name="script">The run's script.</param>
    /// <returns>A script tag, falling back to <c>DFLT</c> for any other script.</returns>
    private static uint ScriptTag(BraretorUnicodeScript script) => script switch
    {
        BraretorUnicodeScript.Arabic => BraretorOpenTypeLayout.Tag("arab"),
        BraretorUnicodeScript.Hebrew => BraretorOpenTypeLayout.Tag("hebr"),
        BraretorUnicodeScript.Greek => BraretorOpenTypeLayout.Tag("grek"),
        BraretorUnicodeScript.Cyrillic => BraretorOpenTypeLayout.Tag("cyrl"),
        BraretorUnicodeScript.Latin => BraretorOpenTypeLayout.Tag("latn"),
        _ => BraretorOpenTypeLayout.Tag("DFLT"),
    };

    /// <summary>Shapes a single run: mapping, substitution, then positioning.</summary>
    /// <param name="font">The run's font.</param>
    /// <param name="codePoints">The paragraph's scalars.</param>
    /// <param name="start">The first logical index of the run.</param>
    /// <param name="end">One past the last logical index of the run.</param>
    /// <param name="script">The run's script.</param>
    /// <param name="rtl">Whether the run is right to left; only mirroring reads this.</param>
    /// <returns>The shaped glyphs, advances, and attachments in logical order.</returns>
    internal static BraretorGlyphBuffer ShapeRun(
        BraretorFontFile font, int[] codePoints, int start, int end, BraretorUnicodeScript script, bool rtl)
    {
        var layout = font.Layout;
        var buffer = new BraretorGlyphBuffer();

        for (var i = start; i < end; i++)
        {
            var codePoint = codePoints[i];

            if (rtl)
            {
                // An RTL run takes the mirrored scalar when the font carries it.
                var mirror = BraretorUnicodeData.GetMirror(codePoint);

                if (mirror >= 0 && font.HasGlyph(mirror))
                {
                    // A mirrored scalar is used only when the font carries it; otherwise the
                    // original is kept.
                    codePoint = mirror;
                }
            }

            var glyphIndex = font.GetGlyphIndex(codePoint);

            var glyph = new BraretorShapingGlyph
            {
                Glyph = glyphIndex,
                Cluster = i,
                Mask = 1,
                Hidden = IsInvisible(codePoint),
                AttachTo = -1,
            };

            layout.Classify(ref glyph);
            buffer.Add(glyph);
        }

        if (script == BraretorUnicodeScript.Arabic)
        {
            SetJoiningForms(buffer, codePoints);
        }

        var tag = ScriptTag(script);

        layout.Substitute(buffer, tag, script == BraretorUnicodeScript.Arabic ? ArabicSubstitutions : Substitutions);

        var runGlyphs = buffer.AsSpan();

        for (var i = 0; i < runGlyphs.Length; i++)
        {
            // Advances are read only after substitution because the glyph ids may have changed.
            // Attachments are cleared so that positioning alone sets them.
            runGlyphs[i].XAdvance = runGlyphs[i].Hidden ? (short)0 : font.GetAdvanceWidth(runGlyphs[i].Glyph);
            runGlyphs[i].AttachTo = -1;
        }

        if (layout.HasPositioning)
        {
            layout.Position(buffer, tag, Positioning);
        }
        else if (font.HasKerning)
        {
            // Without GPOS, the legacy kern table supplies pair adjustments.
            for (var i = 0; i + 1 < runGlyphs.Length; i++)
            {
                // A legacy kern pair value is added to the advance of the pair's first glyph.
                runGlyphs[i].XAdvance += font.GetKerning(runGlyphs[i].Glyph, runGlyphs[i + 1].Glyph);
            }
        }

        // Positioning may change the buffer's contents or storage, so the span is fetched again.
        runGlyphs = buffer.AsSpan();

        for (var i = 0; i < runGlyphs.Length; i++)
        {
            // A combining mark (glyph class 3) advances nothing; its placement rests entirely with its offsets.
            if (runGlyphs[i].GlyphClass == 3)
            {
                // This runs after positioning, so any advance that GPOS gave a mark is overridden
                // as well.
                runGlyphs[i].XAdvance = 0;
            }
        }

        return buffer;
    }

    /// <summary>Assigns an Arabic glyph its positional form from the joining types of nearby scalars.</summary>
    /// <param name="buffer">The shaped run's glyphs.</param>
    /// <param name="codePoints">The paragraph's scalars.</param>
    /// <remarks>A transparent scalar is skipped over rather than broken at, and a glyph joins only where its neighbours agree.</remarks>
    private static void SetJoiningForms(BraretorGlyphBuffer buffer, int[] codePoints)
    {
        var glyphs = buffer.AsSpan();
        var types = new BraretorJoiningType[glyphs.Length];

        for (var i = 0; i < glyphs.Length; i++)
        {
            // Clusters index the paragraph's scalars. Joining types therefore come from the source
            // text, not from any substituted glyph.
            types[i] = BraretorUnicodeData.GetJoiningType(codePoints[glyphs[i].Cluster]);
        }

        var joinsBefore = new bool[glyphs.Length];
        var joinsAfter = new bool[glyphs.Length];

        var previous = -1;

        for (var i = 0; i < glyphs.Length; i++)
        {
            // A transparent scalar neither joins nor breaks a join; previous keeps pointing at the
            // last non-transparent glyph.
            if (types[i] == BraretorJoiningType.T)
            {
                continue;
            }

            // Two glyphs join only when the earlier one can connect forward (L, D or C) and the
            // later one can connect backward (R, D or C).
            if (previous >= 0 && types[previous] is BraretorJoiningType.L or BraretorJoiningType.D or BraretorJoiningType.C
                && types[i] is BraretorJoiningType.R or BraretorJoiningType.D or BraretorJoiningType.C)
            {
                joinsAfter[previous] = true;
                joinsBefore[i] = true;
            }

            previous = i;
        }

        for (var i = 0; i < glyphs.Length; i++)
        {
            // These mask bits match the ones ArabicSubstitutions assigns: 2 is isol, 4 is fina, 8
            // is medi and 16 is init. A glyph joined only before it takes fina, and one joined
            // only after it takes init. Any other joining type adds no bit, so only the mask-1
            // features reach it.
            uint mask = types[i] switch
            {
                BraretorJoiningType.D or BraretorJoiningType.C
                    => joinsBefore[i] && joinsAfter[i] ? 8u : joinsBefore[i] ? 4u : joinsAfter[i] ? 16u : 2u,
                BraretorJoiningType.R => joinsBefore[i] ? 4u : 2u,
                BraretorJoiningType.L => joinsAfter[i] ? 16u : 2u,
                _ => 0u,
            };

            glyphs[i].Mask |= mask;
        }
    }

    /// <summary>One maximal stretch of text shaped with uniform font, script, and bidi level.</summary>
    /// <param name="Start">The first logical index of the run.</param>
    /// <param name="End">One past the last logical index of the run.</param>
    /// <param name="Font">The font selected for the run.</param>
    /// <param name="Script">The run's resolved script.</param>
    /// <param name="Level">The run's resolved embedding level.</param>
    private readonly record struct Run(int Start, int End, BraretorFontFile Font, BraretorUnicodeScript Script, byte Level);
}
