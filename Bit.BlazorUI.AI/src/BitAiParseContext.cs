/*
 * Carries the shared state of one parse: the options, the heading ids already claimed, and
 * optional link and footnote definition tables keyed by normalized label. Reference lookups
 * succeed only when ResolvesReferences is set and the matching table has been assigned. Keys must
 * be stored in NormalizeLabel form, because every lookup normalizes its label first.
 * ClaimHeadingId draws on the shared id set, so ids stay unique across the whole parse.
 */
namespace Bit.BlazorUI;

internal sealed class BitAiParseContext
{
    public BitAiParseContext(BitAiMarkdownOptions options)
    {
        Options = options;
        // Ordinal comparison, so ids that differ only in case count as distinct.
        HeadingIds = new(StringComparer.Ordinal);
    }

    public BitAiMarkdownOptions Options { get; }
    public HashSet<string> HeadingIds { get; }
    public Dictionary<string, BitAiLinkReferenceDefinition>? LinkDefinitions { get; set; }
    public Dictionary<string, List<string>>? FootnoteDefinitions { get; set; }
    public bool ResolvesReferences { get; init; }

    /// <summary>
    /// True once either table has been assigned, even if that table is empty.
    /// </summary>
    public bool SawDefinitions => LinkDefinitions is not null || FootnoteDefinitions is not null;

    public bool TryGetLink(ReadOnlySpan<char> label, out BitAiLinkReferenceDefinition definition)
    {
        definition = default;
        return ResolvesReferences
               && LinkDefinitions is not null
               && LinkDefinitions.TryGetValue(NormalizeLabel(label), out definition);
    }

    public bool HasFootnote(ReadOnlySpan<char> label)
    {
        return ResolvesReferences
               && FootnoteDefinitions is not null
               && FootnoteDefinitions.ContainsKey(NormalizeLabel(label));
    }

    public string ClaimHeadingId(string text)
    {
        string baseSlug = BitAiMarkdownParser.Slug(text);
        // An empty slug falls back to "section", giving "bit-ai-h-section".
        string id = "bit-ai-h-" + (baseSlug.Length == 0 ? "section" : baseSlug);
        if (HeadingIds.Add(id))
        {
            return id;
        }

        // If "bit-ai-h-x" is taken, this tries "bit-ai-h-x-2", then "-3", and so on until Add
        // succeeds.
        int suffix = 2;
        while (true)
        {
            string candidate = $"{id}-{suffix}";
            if (HeadingIds.Add(candidate))
            {
                return candidate;
            }
            suffix++;
        }
    }

    /// <summary>
    /// Trims the label, collapses each inner whitespace run to one space and uppercases
    /// invariantly. For example, "  foo \t bar " becomes "FOO BAR".
    /// </summary>
    public static string NormalizeLabel(ReadOnlySpan<char> label)
    {
        System.Text.StringBuilder builder = new(label.Length);
        bool pendingWhitespace = false;
        ReadOnlySpan<char> trimmed = label.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char ch = trimmed[i];
            if (char.IsWhiteSpace(ch))
            {
                pendingWhitespace = true;
                continue;
            }

            // The space is written only when the next non-space character arrives, so a run of
            // whitespace adds one space.
            if (pendingWhitespace && builder.Length > 0)
            {
                builder.Append(' ');
            }
            pendingWhitespace = false;
            builder.Append(char.ToUpperInvariant(ch));
        }
        return builder.ToString();
    }
}
