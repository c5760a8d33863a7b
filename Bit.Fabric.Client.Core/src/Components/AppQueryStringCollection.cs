/*
 * Parse drops a leading '?', splits on '&' and splits each pair at its first '='. In names and
 * values it decodes '+' as a space and then percent escapes.
 */
namespace Bit.Fabric.Client.Core.Components;

/// <summary>
/// A query string's parameters by name (case-insensitive, the first of repeated names wins).
/// </summary>
public class AppQueryStringCollection : Dictionary<string, object?>
{
    public AppQueryStringCollection() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    public static AppQueryStringCollection Parse(string query)
    {
        var collection = new AppQueryStringCollection();
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(parts[0].Replace('+', ' '));
            // For example, "?a=1&A=2&b&c=x=y" gives a="1" (A is ignored as a duplicate), b="" and
            // c="x=y".
            collection.TryAdd(key, parts.Length == 2 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty);
        }
        return collection;
    }
}
