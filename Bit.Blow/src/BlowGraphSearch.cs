/*
 * Filters nodes or edges down to those whose text matches a typed query, and returns them best
 * match first. FindNodes and FindEdges only choose which strings are searched. Find folds the
 * query and every field to lower case without accent marks, scores each element with Rank, and
 * drops elements that have no score. Lower scores are better: 0 means the query is a whole field,
 * 1 a field prefix, 2 the start of a later word, 3 any substring, and 4 means each word appears in
 * some field.
 */
using System.Globalization;
using System.Text;

namespace Bit.Blow;

/// <summary>
/// Ranks nodes and edges against a typed query.
/// </summary>
public static class BlowGraphSearch
{
    /// <summary>Nodes matching <paramref name="query"/>, best first.</summary>
    public static IReadOnlyList<BlowNode> FindNodes(
        IEnumerable<BlowNode> nodes, string query, Func<BlowNode, string>? text = null)
    {
        ArgumentNullException.ThrowIfNull(nodes);

        return Find(nodes, query, node => NodeFields(node, text));
    }

    /// <summary>Edges matching <paramref name="query"/>, best first, labels resolved through
    /// <paramref name="nodeName"/>.</summary>
    public static IReadOnlyList<BlowEdge> FindEdges(
        IEnumerable<BlowEdge> edges, string query,
        Func<string, string?>? nodeName = null, Func<BlowEdge, string>? text = null)
    {
        ArgumentNullException.ThrowIfNull(edges);

        return Find(edges, query, edge => EdgeFields(edge, nodeName, text));
    }

    private static IEnumerable<string?> NodeFields(BlowNode node, Func<BlowNode, string>? text)
    {
        yield return node.AriaLabel;
        yield return node.Label;
        yield return node.Id;
        yield return node.Type;
        // Ports are optional. Each port adds its label, id and data type as searchable fields.
        if (node.Ports is { } ports)
        {
            foreach (var port in ports)
            {
                yield return port.Label;
                yield return port.Id;
                yield return port.DataType;
            }
        }
        if (text is not null)
        {
            yield return text(node);
        }
    }

    private static IEnumerable<string?> EdgeFields(
        BlowEdge edge, Func<string, string?>? nodeName, Func<BlowEdge, string>? text)
    {
        yield return edge.Label;
        yield return edge.Id;
        // An endpoint is searched by the name nodeName returns. If nodeName is absent or returns
        // null, the raw node id is searched instead.
        yield return nodeName?.Invoke(edge.Source) ?? edge.Source;
        yield return nodeName?.Invoke(edge.Target) ?? edge.Target;
        if (text is not null)
        {
            yield return text(edge);
        }
    }

    internal static List<T> Find<T>(IEnumerable<T> elements, string? query, Func<T, IEnumerable<string?>> fields)
    {
        // Folding happens before trimming, so a query that is empty, null or only whitespace
        // returns no results at all.
        var needle = Fold(query ?? "").Trim();

        if (needle.Length == 0)
        {
            return [];
        }

        // A null separator array splits on whitespace, so "add  node" gives the two words "add"
        // and "node".
        var words = needle.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var scored = new List<(T Element, int Score)>();

        foreach (var element in elements)
        {
            // Null and empty fields are dropped before folding. The fields sequence is enumerated
            // once per element, so the text callback also runs once.
            var rank = Rank(fields(element).Where(f => !string.IsNullOrEmpty(f)).Select(f => Fold(f!)).ToList(), needle, words);

            if (rank is { } score)
            {
                scored.Add((element, score));
            }
        }

        // OrderBy is stable, so elements with equal scores keep their input order.
        return scored.OrderBy(f => f.Score).Select(f => f.Element).ToList();
    }

    /// <summary>Tightest rank any one phrase in any one field earns; the best field carries the node.</summary>
    private static int? Rank(List<string> fields, string query, string[] words)
    {
        var best = int.MaxValue;

        foreach (var field in fields)
        {
            var at = field.IndexOf(query, StringComparison.Ordinal);

            if (at >= 0)
            {
                // Whole field; start of the field; a later word; substring.
                int score;
                // For the field "add node", the query "add" scores 1, and "node" (found at 4,
                // after a space) scores 2.
                if (field.Length == query.Length)
                {
                    score = 0;
                }
                else if (at == 0)
                {
                    score = 1;
                }
                else
                {
                    score = StartsAWord(field, query) ? 2 : 3;
                }

                best = Math.Min(best, score);
            }
        }

        if (best != int.MaxValue)
        {
            return best;
        }

        // No field holds the phrase, but the fields together may hold every word of it.
        if (words.Length > 1 && words.All(word => fields.Any(f => f.Contains(word, StringComparison.Ordinal))))
        {
            return 4;
        }

        return null;
    }

    private static bool StartsAWord(string field, string query)
    {
        // Every occurrence is tried, not just the first. In "xnode node", "node" at 1 follows 'x',
        // but at 6 it follows a space, so the result is true.
        for (var at = field.IndexOf(query, StringComparison.Ordinal); at >= 0; at = field.IndexOf(query, at + 1, StringComparison.Ordinal))
        {
            if (at == 0 || !char.IsLetterOrDigit(field[at - 1]))
            {
                return true;
            }
        }

        return false;
    }

    private static string Fold(string text)
    {
        string decomposed;

        try
        {
            // FormD splits "é" into "e" plus a combining mark, and the loop below drops the mark.
            decomposed = text.Normalize(NormalizationForm.FormD);
        }
        catch (PlatformNotSupportedException)
        {
            // Without normalization support the text is used as it is.
            decomposed = text;
        }

        var builder = new StringBuilder(decomposed.Length);

        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                // Invariant lowering keeps matches the same under any current culture.
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        return builder.ToString();
    }
}
