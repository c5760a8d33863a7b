/*
 * Reads raw GDEF, GSUB and GPOS tables by byte offset through the U16, I16 and U32 helpers
 * imported from BraretorFontFile, and applies them to a BraretorGlyphBuffer. Substitute and
 * Position each build an Applier over one table. It picks a default language system, gathers each
 * requested feature's lookups, and walks each lookup across the buffer, dispatching by lookup
 * type. Context rules call back into the same dispatch for nested lookups, saving and restoring
 * the lookup flag around them. Classify fills the GDEF classes that lookup flags use to skip
 * glyphs, and substitution reruns it on each glyph it changes.
 */
using static Bit.Braretor.BraretorFontFile;

namespace Bit.Braretor;

/// <summary>
/// The OpenType layout tables of a font: GDEF glyph classes, GSUB substitutions (single, multiple,
/// alternate, ligature, context, chained context) and GPOS positioning (single, pair, mark to base,
/// mark to ligature, mark to mark, context, chained context). Cursive attachment is not applied.
/// </summary>
internal sealed class BraretorOpenTypeLayout
{
    /// <summary>
    /// Bits of a lookup's flag word; its high byte, tested in Skip, is a mark attachment class that
    /// marks must match.
    /// </summary>
    private const int IgnoreBaseGlyphs = 2;
    private const int IgnoreLigatures = 4;
    private const int IgnoreMarks = 8;
    private const int UseMarkFilteringSet = 0x10;

    /// <summary>
    /// Null when a table is missing or too short for its header.
    /// </summary>
    private readonly byte[]? _gdef;
    private readonly byte[]? _gsub;
    private readonly byte[]? _gpos;
    /// <summary>
    /// Offsets within GDEF; 0 means the subtable is absent, which Classify and InMarkSet treat as
    /// no classes and no sets.
    /// </summary>
    private readonly int _glyphClassDef;
    private readonly int _markAttachClassDef;
    private readonly int _markGlyphSets;

    public BraretorOpenTypeLayout(byte[]? gdef, byte[]? gsub, byte[]? gpos)
    {
        // Ten bytes cover the version and the script, feature and lookup list offsets at 4, 6 and
        // 8.
        _gsub = gsub is { Length: >= 10 } ? gsub : null;
        _gpos = gpos is { Length: >= 10 } ? gpos : null;
        // Twelve bytes reach the mark attachment class offset at 10; the mark glyph sets offset at
        // 12 is read only for version 1.2 or later with 14 bytes present.
        if (gdef is { Length: >= 12 })
        {
            _gdef = gdef;
            _glyphClassDef = U16(gdef, 4);
            _markAttachClassDef = U16(gdef, 10);
            _markGlyphSets = U16(gdef, 0) == 1 && U16(gdef, 2) >= 2 && gdef.Length >= 14 ? U16(gdef, 12) : 0;
        }
    }

    /// <summary>The 32-bit value of a four-letter OpenType tag.</summary>
    public static uint Tag(string tag) => (uint)(tag[0] << 24 | tag[1] << 16 | tag[2] << 8 | tag[3]);

    public bool HasPositioning => _gpos is not null;

    /// <summary>Sets a glyph's GDEF glyph class and mark attachment class.</summary>
    public void Classify(ref BraretorShapingGlyph glyph)
    {
        if (_gdef is null) return;
        glyph.GlyphClass = _glyphClassDef == 0 ? 0 : ClassOf(_gdef, _glyphClassDef, glyph.Glyph);
        glyph.MarkClass = _markAttachClassDef == 0 ? 0 : ClassOf(_gdef, _markAttachClassDef, glyph.Glyph);
    }

    /// <summary>Runs the GSUB features in the given order, each on the glyphs its mask selects.</summary>
    public void Substitute(BraretorGlyphBuffer buffer, uint script, ReadOnlySpan<(uint Tag, uint Mask)> features)
    {
        if (_gsub is not null) new Applier(this, _gsub, false, buffer).Run(script, features);
    }

    /// <summary>Runs the GPOS features in the given order; advances, offsets and attachments are in design units.</summary>
    public void Position(BraretorGlyphBuffer buffer, uint script, ReadOnlySpan<(uint Tag, uint Mask)> features)
    {
        if (_gpos is not null) new Applier(this, _gpos, true, buffer).Run(script, features);
    }

    private bool InMarkSet(int set, ushort glyph)
    {
        // The mark glyph sets table has a set count at +2 and 32-bit set offsets from +4; a set
        // number past the count matches nothing.
        if (_gdef is null || _markGlyphSets == 0 || set >= U16(_gdef, _markGlyphSets + 2)) return false;
        return Coverage(_gdef, _markGlyphSets + (int)U32(_gdef, _markGlyphSets + 4 + set * 4), glyph) >= 0;
    }

    /// <summary>The index of a glyph in a coverage table, or -1.</summary>
    private static int Coverage(byte[] t, int offset, ushort glyph)
    {
        var format = U16(t, offset);
        var count = U16(t, offset + 2);
        int low = 0, high = count - 1;
        while (low <= high)
        {
            var middle = (low + high) >>> 1;
            if (format == 1)
            {
                var value = U16(t, offset + 4 + middle * 2);
                if (value == glyph) return middle;
                if (value < glyph) low = middle + 1;
                else high = middle - 1;
            }
            else
            {
                var range = offset + 4 + middle * 6;
                if (glyph < U16(t, range)) high = middle - 1;
                else if (glyph > U16(t, range + 2)) low = middle + 1;
                else return U16(t, range + 4) + glyph - U16(t, range);
            }
        }

        return -1;
    }

    /// <summary>The class of a glyph in a class definition table; 0 for glyphs it does not list.</summary>
    private static int ClassOf(byte[] t, int offset, ushort glyph)
    {
        if (U16(t, offset) == 1)
        {
            var index = glyph - U16(t, offset + 2);
            return index >= 0 && index < U16(t, offset + 4) ? U16(t, offset + 6 + index * 2) : 0;
        }

        int low = 0, high = U16(t, offset + 2) - 1;
        while (low <= high)
        {
            var middle = (low + high) >>> 1;
            var range = offset + 4 + middle * 6;
            if (glyph < U16(t, range)) high = middle - 1;
            else if (glyph > U16(t, range + 2)) low = middle + 1;
            else return U16(t, range + 4);
        }

        return 0;
    }

    /// <summary>Applies the lookups of one table to one buffer.</summary>
    private sealed class Applier(BraretorOpenTypeLayout layout, byte[] t, bool positioning, BraretorGlyphBuffer buffer)
    {
        private readonly int _lookupList = U16(t, 8);
        private int _flag;
        private int _set;
        private int _depth;

        public void Run(uint script, ReadOnlySpan<(uint Tag, uint Mask)> features)
        {
            var langSys = DefaultLangSys(script);
            if (langSys < 0) return;
            var featureList = U16(t, 6);
            foreach (var (tag, mask) in features)
            {
                // A sorted set merges the lookups of every record with this tag and runs each
                // once, in lookup-list order, whatever order the records list them in.
                var lookups = new SortedSet<int>();
                for (var i = 0; i < U16(t, langSys + 4); i++)
                {
                    // The language system lists feature indices from +6 with their count at +4; a
                    // feature record is a tag and an offset, 6 bytes.
                    var record = featureList + 2 + U16(t, langSys + 6 + i * 2) * 6;
                    if (U32(t, record) != tag) continue;
                    var feature = featureList + U16(t, record + 4);
                    // A feature table has its lookup count at +2 and lookup indices from +4.
                    for (var k = 0; k < U16(t, feature + 2); k++) lookups.Add(U16(t, feature + 4 + k * 2));
                }

                foreach (var lookup in lookups)
                {
                    // Indices past the lookup list's count are ignored.
                    if (lookup < U16(t, _lookupList)) RunLookup(lookup, mask);
                }
            }
        }

        /// <summary>The default language system of the script, of DFLT, or of latn; -1 when there is none.</summary>
        private int DefaultLangSys(uint script)
        {
            // Tries the given script, then DFLT, then latn; a script whose default language system
            // offset is 0 does not stop the search.
            var scriptList = U16(t, 4);
            foreach (var tag in (ReadOnlySpan<uint>)[script, Tag("DFLT"), Tag("latn")])
            {
                for (var i = 0; i < U16(t, scriptList); i++)
                {
                    var record = scriptList + 2 + i * 6;
                    if (U32(t, record) != tag) continue;
                    var table = scriptList + U16(t, record + 4);
                    if (U16(t, table) != 0) return table + U16(t, table);
                }
            }

            return -1;
        }

        private int LookupOffset(int index) => _lookupList + U16(t, _lookupList + 2 + index * 2);

        private void RunLookup(int index, uint mask)
        {
            var lookup = LookupOffset(index);
            // Count is reread each pass because substitutions insert and remove glyphs. A glyph
            // outside the feature's mask, skipped by the flag, or matched by no subtable moves on
            // by one; otherwise the walk resumes where the match says, past consumed glyphs.
            for (var i = 0; i < buffer.Count;)
            {
                var glyph = buffer.AsSpan()[i];
                SetFlag(lookup);
                var next = (glyph.Mask & mask) == 0 || Skip(glyph) ? -1 : ApplyAt(lookup, i);
                i = next >= 0 ? next : i + 1;
            }
        }

        private void SetFlag(int lookup)
        {
            // A lookup holds type, flag, subtable count and subtable offsets; the mark filtering
            // set follows the offsets and is read only when the flag asks for it.
            _flag = U16(t, lookup + 2);
            _set = (_flag & UseMarkFilteringSet) != 0 ? U16(t, lookup + 6 + U16(t, lookup + 4) * 2) : 0;
        }

        /// <summary>Applies the first subtable of a lookup that matches at <paramref name="i"/>; returns the index to go on from, or -1.</summary>
        private int ApplyAt(int lookup, int i)
        {
            var type = U16(t, lookup);
            // Subtables are tried in order and the first that returns an index wins.
            for (var s = 0; s < U16(t, lookup + 4); s++)
            {
                var next = Apply(type, lookup + U16(t, lookup + 6 + s * 2), i);
                if (next >= 0) return next;
            }

            return -1;
        }

        /// <summary>
        /// GDEF class 1 is base, 2 ligature, 3 mark. A mark is skipped when marks are ignored, when
        /// the flag names another attachment class, or when a filtering set is in use and lacks it;
        /// other classes are never skipped.
        /// </summary>
        private bool Skip(in BraretorShapingGlyph glyph) => glyph.GlyphClass switch
        {
            1 => (_flag & IgnoreBaseGlyphs) != 0,
            2 => (_flag & IgnoreLigatures) != 0,
            3 => (_flag & IgnoreMarks) != 0
                 || ((_flag & 0xFF00) != 0 && glyph.MarkClass != _flag >> 8)
                 || ((_flag & UseMarkFilteringSet) != 0 && !layout.InMarkSet(_set, glyph.Glyph)),
            _ => false,
        };

        private int Next(int i)
        {
            var glyphs = buffer.AsSpan();
            // Next and Previous find the nearest glyph that is neither hidden nor skipped under
            // the current flag, or -1 at the buffer's ends.
            for (var j = i + 1; j < glyphs.Length; j++)
            {
                if (!glyphs[j].Hidden && !Skip(glyphs[j])) return j;
            }

            return -1;
        }

        private int Previous(int i)
        {
            var glyphs = buffer.AsSpan();
            for (var j = i - 1; j >= 0; j--)
            {
                if (!glyphs[j].Hidden && !Skip(glyphs[j])) return j;
            }

            return -1;
        }

        private ushort GlyphAt(int i) => buffer.AsSpan()[i].Glyph;

        private int Apply(int type, int s, int i)
        {
            // Extension subtables (GSUB 7, GPOS 9) hold the real subtable behind a 32-bit offset.
            if (type == (positioning ? 9 : 7)) return Apply(U16(t, s + 2), s + (int)U32(t, s + 4), i);
            // Context lookups are GSUB types 5 and 6 and GPOS types 7 and 8, and do their own
            // coverage checks.
            if (type == (positioning ? 7 : 5)) return Context(s, i, false);
            if (type == (positioning ? 8 : 6)) return Context(s, i, true);
            var format = U16(t, s);
            // Every other subtable keeps its coverage offset at +2 and is rejected unless the
            // current glyph is covered.
            var coverage = Coverage(t, s + U16(t, s + 2), GlyphAt(i));
            if (coverage < 0) return -1;
            return positioning ? Position(type, format, s, coverage, i) : Substitute(type, format, s, coverage, i);
        }

        private int Substitute(int type, int format, int s, int coverage, int i)
        {
            var glyphs = buffer.AsSpan();
            switch (type)
            {
                case 1:
                    // Format 1 adds a signed delta with 16-bit wrap, so glyph 100 with delta -3
                    // becomes 97; format 2 takes the replacement at the coverage index. The class
                    // is read again because it depends on the glyph.
                    glyphs[i].Glyph = format == 1 ? (ushort)(glyphs[i].Glyph + I16(t, s + 4)) : U16(t, s + 6 + coverage * 2);
                    layout.Classify(ref glyphs[i]);
                    return i + 1;
                case 2:
                {
                    var sequence = s + U16(t, s + 6 + coverage * 2);
                    var count = U16(t, sequence);
                    // An empty sequence deletes the glyph and returns i, so the glyph that moves
                    // into i is not skipped.
                    if (count == 0)
                    {
                        buffer.RemoveAt(i);
                        return i;
                    }

                    var template = glyphs[i];
                    // Inserting later glyphs first at i + 1 keeps them in order: for A, B, C, C
                    // goes in, then B before it, then A replaces the original. Each copies the
                    // original's other fields, and the walk resumes past all of them.
                    for (var k = count - 1; k >= 0; k--)
                    {
                        var glyph = template with { Glyph = U16(t, sequence + 2 + k * 2) };
                        layout.Classify(ref glyph);
                        if (k == 0) buffer.AsSpan()[i] = glyph;
                        else buffer.Insert(i + 1, glyph);
                    }

                    return i + count;
                }
                case 3:
                {
                    var set = s + U16(t, s + 6 + coverage * 2);
                    // Only the first alternate is used; an empty set does not match.
                    if (U16(t, set) == 0) return -1;
                    glyphs[i].Glyph = U16(t, set + 2);
                    layout.Classify(ref glyphs[i]);
                    return i + 1;
                }
                case 4:
                {
                    var set = s + U16(t, s + 6 + coverage * 2);
                    for (var l = 0; l < U16(t, set); l++)
                    {
                        var ligature = set + U16(t, set + 2 + l * 2);
                        var components = U16(t, ligature + 2);
                        var matched = new int[components];
                        matched[0] = i;
                        // Later components are found with Next, so glyphs skipped by the flag may
                        // sit between them and stay in the buffer.
                        var k = 1;
                        for (; k < components; k++)
                        {
                            matched[k] = Next(matched[k - 1]);
                            if (matched[k] < 0 || GlyphAt(matched[k]) != U16(t, ligature + 4 + (k - 1) * 2)) break;
                        }

                        if (k < components) continue;
                        // Removing from the last matched index down keeps smaller indices,
                        // including i, valid.
                        for (k = components - 1; k > 0; k--) buffer.RemoveAt(matched[k]);
                        ref var first = ref buffer.AsSpan()[i];
                        first.Glyph = U16(t, ligature);
                        first.Components = components;
                        layout.Classify(ref first);
                        return i + 1;
                    }

                    return -1;
                }
                default:
                    return -1;
            }
        }

        private int Position(int type, int format, int s, int coverage, int i)
        {
            var glyphs = buffer.AsSpan();
            switch (type)
            {
                case 1:
                {
                    var valueFormat = U16(t, s + 4);
                    // Format 1 shares one value record at +6; format 2 has one per covered glyph
                    // from +8, each ValueSize bytes long.
                    ApplyValue(ref glyphs[i], format == 1 ? s + 6 : s + 8 + coverage * ValueSize(valueFormat), valueFormat);
                    return i + 1;
                }
                case 2:
                {
                    var j = Next(i);
                    if (j < 0) return -1;
                    var format1 = U16(t, s + 4);
                    var format2 = U16(t, s + 6);
                    int size1 = ValueSize(format1), size2 = ValueSize(format2);
                    var second = GlyphAt(j);
                    var record = -1;
                    if (format == 1)
                    {
                        // Pair sets list second glyphs in sorted order, each followed by both
                        // value records, so the search steps by 2 + size1 + size2.
                        var set = s + U16(t, s + 10 + coverage * 2);
                        var recordSize = 2 + size1 + size2;
                        int low = 0, high = U16(t, set) - 1;
                        while (low <= high)
                        {
                            var middle = (low + high) >>> 1;
                            var glyph = U16(t, set + 2 + middle * recordSize);
                            if (glyph == second)
                            {
                                record = set + 2 + middle * recordSize + 2;
                                break;
                            }

                            if (glyph < second) low = middle + 1;
                            else high = middle - 1;
                        }
                    }
                    else
                    {
                        var class1 = ClassOf(t, s + U16(t, s + 8), glyphs[i].Glyph);
                        var class2 = ClassOf(t, s + U16(t, s + 10), second);
                        int count1 = U16(t, s + 12), count2 = U16(t, s + 14);
                        // Class records run class1-major: with 3 second classes and 2-byte
                        // records, classes 1 and 2 sit at s + 16 + (1 × 3 + 2) × 2 = s + 26.
                        if (class1 < count1 && class2 < count2) record = s + 16 + (class1 * count2 + class2) * (size1 + size2);
                    }

                    if (record < 0) return -1;
                    ApplyValue(ref glyphs[i], record, format1);
                    ApplyValue(ref glyphs[j], record + size1, format2);
                    // With no value for the second glyph, it is left free to start its own pair,
                    // so the walk resumes at it rather than after it.
                    return format2 != 0 ? j + 1 : j;
                }
                case 4 or 5 or 6:
                {
                    // Mark attachment: the mark's anchor is placed on the matching anchor of the glyph before it.
                    var markIndex = coverage;
                    // Mark-to-base and mark-to-ligature step back over hidden glyphs and every
                    // mark; mark-to-mark steps back by the lookup flag and needs a mark where it
                    // stops.
                    var j = i - 1;
                    while (j >= 0 && (glyphs[j].Hidden || (type == 6 ? Skip(glyphs[j]) : glyphs[j].GlyphClass == 3))) j--;
                    if (j < 0 || (type == 6 && glyphs[j].GlyphClass != 3)) return -1;
                    var targetIndex = Coverage(t, s + U16(t, s + 4), glyphs[j].Glyph);
                    if (targetIndex < 0) return -1;
                    var classCount = U16(t, s + 6);
                    var markArray = s + U16(t, s + 8);
                    // Mark records are a class and an anchor offset, 4 bytes each, after a count
                    // at +0.
                    var markClass = U16(t, markArray + 2 + markIndex * 4);
                    var markAnchor = markArray + U16(t, markArray + 4 + markIndex * 4);
                    var array = s + U16(t, s + 10);
                    int anchors, slot;
                    if (type == 5)
                    {
                        // A ligature's anchors come per component; the mark goes on the last one.
                        anchors = array + U16(t, array + 2 + targetIndex * 2);
                        var components = U16(t, anchors);
                        if (components == 0) return -1;
                        slot = (components - 1) * classCount + markClass;
                    }
                    else
                    {
                        anchors = array;
                        // Base and mark2 arrays hold, after their count, classCount anchor offsets
                        // per covered glyph.
                        slot = targetIndex * classCount + markClass;
                    }

                    var anchorOffset = U16(t, anchors + 2 + slot * 2);
                    // A zero anchor offset means the target has no anchor for this mark class.
                    if (markClass >= classCount || anchorOffset == 0) return -1;
                    var anchor = anchors + anchorOffset;
                    glyphs[i].AttachTo = j;
                    // Offsets are the target anchor minus the mark anchor: a base anchor at (500,
                    // 700) and a mark anchor at (100, 0) give (400, 700), relative to glyph j.
                    glyphs[i].AttachDx = I16(t, anchor + 2) - I16(t, markAnchor + 2);
                    glyphs[i].AttachDy = I16(t, anchor + 4) - I16(t, markAnchor + 4);
                    return i + 1;
                }
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Each of the low eight format bits is a 16-bit field, so format 5 (x placement and x
        /// advance) takes 4 bytes.
        /// </summary>
        private static int ValueSize(int format) => System.Numerics.BitOperations.PopCount((uint)format & 0xFF) * 2;

        /// <summary>Adds a value record's placement and advance; device adjustments are not applied.</summary>
        private void ApplyValue(ref BraretorShapingGlyph glyph, int offset, int format)
        {
            // The offset steps past each field present, so with format 5 the x placement is read
            // at offset and the x advance at offset + 2; later fields count in ValueSize but are
            // not read.
            if ((format & 1) != 0) glyph.XOffset += I16(t, (offset += 2) - 2);
            if ((format & 2) != 0) glyph.YOffset += I16(t, (offset += 2) - 2);
            if ((format & 4) != 0) glyph.XAdvance += I16(t, offset);
        }

        /// <summary>Context and chained context subtables of either table, in their three formats.</summary>
        private int Context(int s, int i, bool chained)
        {
            // Nested context lookups deeper than 8 fail to match, which bounds recursion through
            // lookups that reach each other.
            if (_depth > 8) return -1;
            var format = U16(t, s);
            var glyph = GlyphAt(i);
            if (format == 3)
            {
                // Chained format 3 is format, backtrack count and coverages, input count and
                // coverages, lookahead count and coverages, then record count and records.
                int backtrack = 0, o = s + 2;
                if (chained)
                {
                    backtrack = U16(t, o);
                    o += 2 + backtrack * 2;
                }

                int input = U16(t, o), inputs = o + 2;
                if (!chained)
                {
                    // The non-chained form puts the lookup count before the coverages.
                    inputs = o + 4;
                    return Match(i, 0, 0, inputs, input, 0, 0, inputs + input * 2, U16(t, o + 2), CoverageTest);
                }

                o = inputs + input * 2;
                var lookahead = U16(t, o);
                var records = o + 2 + lookahead * 2;
                // Backtrack coverages start at s + 4, right after their count.
                return Match(i, s + 4, backtrack, inputs, input, o + 2, lookahead, records + 2, U16(t, records), CoverageTest);
            }

            // Format 3 lists a coverage table per position, at offsets from the subtable.
            bool CoverageTest(int part, int at, int k, ushort g) => Coverage(t, s + U16(t, at + k * 2), g) >= 0;

            // Formats 1 and 2 need the first glyph in the coverage at +2; format 1 picks a rule
            // set by coverage index, format 2 by input class, and a set offset of 0 means no
            // rules.
            var coverage = Coverage(t, s + U16(t, s + 2), glyph);
            if (coverage < 0) return -1;
            int backtrackClasses = 0, inputClasses = 0, lookaheadClasses = 0, sets;
            if (format == 1)
            {
                // Chained format 2 has backtrack, input and lookahead class tables; the plain form
                // has only input classes.
                sets = s + 4;
            }
            else if (chained)
            {
                backtrackClasses = s + U16(t, s + 4);
                inputClasses = s + U16(t, s + 6);
                lookaheadClasses = s + U16(t, s + 8);
                sets = s + 10;
            }
            else
            {
                inputClasses = s + U16(t, s + 4);
                sets = s + 6;
            }

            var index = format == 1 ? coverage : ClassOf(t, inputClasses, glyph);
            if (index >= U16(t, sets) || U16(t, sets + 2 + index * 2) == 0) return -1;
            var set = s + U16(t, sets + 2 + index * 2);
            for (var r = 0; r < U16(t, set); r++)
            {
                var rule = set + U16(t, set + 2 + r * 2);
                int o = rule, backtrack = 0, backtrackAt = 0;
                if (chained)
                {
                    backtrack = U16(t, o);
                    backtrackAt = o + 2;
                    o += 2 + backtrack * 2;
                }

                var input = U16(t, o);
                int inputAt = o + 2, lookahead = 0, lookaheadAt = 0, records, recordCount;
                if (chained)
                {
                    // A chained rule is backtrack count and values, input count and values from
                    // the second, lookahead count and values, then records; a plain rule is input
                    // count, record count, input values, then records.
                    o = inputAt + (input - 1) * 2;
                    lookahead = U16(t, o);
                    lookaheadAt = o + 2;
                    o = lookaheadAt + lookahead * 2;
                    recordCount = U16(t, o);
                    records = o + 2;
                }
                else
                {
                    recordCount = U16(t, inputAt);
                    inputAt += 2;
                    records = inputAt + (input - 1) * 2;
                }

                // Rules list the input from its second glyph; the first was matched by the set.
                bool Test(int part, int at, int k, ushort g)
                {
                    if (part == 1 && k == 0) return true;
                    var value = U16(t, at + (part == 1 ? k - 1 : k) * 2);
                    // Format 1 rules hold glyph ids; other formats hold classes, looked up in the
                    // class table for that part.
                    return format == 1 ? value == g : ClassOf(t, part switch { 0 => backtrackClasses, 1 => inputClasses, _ => lookaheadClasses }, g) == value;
                }

                var next = Match(i, backtrackAt, backtrack, inputAt, input, lookaheadAt, lookahead, records, recordCount, Test);
                if (next >= 0) return next;
            }

            return -1;
        }

        /// <summary>
        /// Matches backtrack, input and lookahead around <paramref name="i"/> with a test per part (0, 1, 2),
        /// then applies the nested lookups; returns the index after the input, or -1.
        /// </summary>
        private int Match(int i, int backtrackAt, int backtrack, int inputAt, int input, int lookaheadAt, int lookahead,
            int records, int recordCount, Func<int, int, int, ushort, bool> test)
        {
            // Input is matched first, forward from i through Next; backtrack then goes back from i
            // with entry 0 the nearest glyph, and lookahead goes forward from the last input
            // glyph.
            if (input == 0) return -1;
            var positions = new int[input];
            positions[0] = i;
            if (!test(1, inputAt, 0, GlyphAt(i))) return -1;
            for (var k = 1; k < input; k++)
            {
                positions[k] = Next(positions[k - 1]);
                if (positions[k] < 0 || !test(1, inputAt, k, GlyphAt(positions[k]))) return -1;
            }

            for (int k = 0, j = i; k < backtrack; k++)
            {
                j = Previous(j);
                if (j < 0 || !test(0, backtrackAt, k, GlyphAt(j))) return -1;
            }

            for (int k = 0, j = positions[^1]; k < lookahead; k++)
            {
                j = Next(j);
                if (j < 0 || !test(2, lookaheadAt, k, GlyphAt(j))) return -1;
            }

            // The outer lookup's flag and set are saved because each nested lookup installs its
            // own.
            var (flag, set) = (_flag, _set);
            _depth++;
            for (var r = 0; r < recordCount; r++)
            {
                var sequenceIndex = U16(t, records + r * 4);
                var lookupIndex = U16(t, records + r * 4 + 2);
                // Records naming a position past the input or a lookup past the list are skipped.
                if (sequenceIndex >= input || lookupIndex >= U16(t, _lookupList)) continue;
                var before = buffer.Count;
                var lookup = LookupOffset(lookupIndex);
                SetFlag(lookup);
                ApplyAt(lookup, positions[sequenceIndex]);
                var delta = buffer.Count - before;
                // Later positions shift by the change in glyph count: a nested multiple
                // substitution turning one input glyph into three shifts the rest by 2.
                for (var k = sequenceIndex + 1; k < input; k++) positions[k] += delta;
            }

            _depth--;
            (_flag, _set) = (flag, set);
            // At least i + 1, so the outer walk advances even if nested lookups removed glyphs.
            return Math.Max(i + 1, positions[^1] + 1);
        }
    }
}
