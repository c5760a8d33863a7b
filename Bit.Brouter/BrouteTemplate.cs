using System.Globalization;

namespace Bit.Brouter;

/// <summary>
/// A page's route template as written in its [Route] attribute, e.g. "{culture:nonfile?}/projects/{Id:guid}".
/// A template has no leading slash (one may be written; it changes nothing). Any segment may be a
/// parameter, optional ones included, and a parameter may carry one constraint: guid, int, long,
/// bool, datetime, decimal, double, float or nonfile (a value without a dot, i.e. not a file name).
/// A last "{*name}" segment takes the rest of the path.
/// </summary>
internal sealed class BrouteTemplate
{
    private readonly Segment[] segments;

    public string Template { get; }

    public Type PageType { get; }

    public BrouteTemplate(string template, Type pageType)
    {
        Template = template;
        PageType = pageType;
        segments = [.. template.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Segment.Parse)];
    }

    /// <summary>
    /// How specific the template is, segment by segment: a literal wins over a constrained
    /// parameter, that over a plain one, that over an optional one, that over a catch-all.
    /// </summary>
    public int[] Precedence => [.. segments.Select(s => s.Rank)];

    /// <summary>
    /// The route values when <paramref name="path"/> (already split and decoded) fits the template,
    /// else null. Optional parameters left out get null.
    /// </summary>
    public Dictionary<string, object?>? Match(string[] path)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        return Match(0, path, 0, values) ? values : null;
    }

    private bool Match(int s, string[] path, int p, Dictionary<string, object?> values)
    {
        if (s == segments.Length)
            return p == path.Length;

        var segment = segments[s];

        if (segment.IsCatchAll)
        {
            values[segment.Name!] = p < path.Length ? string.Join('/', path[p..]) : null;
            return true;
        }

        if (p < path.Length && segment.TryConvert(path[p], out var value))
        {
            if (segment.Name is not null)
                values[segment.Name] = value;

            if (Match(s + 1, path, p + 1, values))
                return true;
        }

        if (segment.IsOptional)
        {
            values[segment.Name!] = null;
            return Match(s + 1, path, p, values);
        }

        return false;
    }

    private sealed class Segment
    {
        public string? Literal { get; private init; }
        public string? Name { get; private init; }
        public string? Constraint { get; private init; }
        public bool IsOptional { get; private init; }
        public bool IsCatchAll { get; private init; }

        public int Rank => Literal is not null ? 0 : IsCatchAll ? 4 : IsOptional ? 3 : Constraint is not null ? 1 : 2;

        public static Segment Parse(string text)
        {
            if (text.StartsWith('{') is false || text.EndsWith('}') is false)
                return new() { Literal = text };

            var body = text[1..^1];
            var catchAll = body.StartsWith('*');
            body = body.TrimStart('*');
            var optional = body.EndsWith('?');
            body = body.TrimEnd('?');
            var colon = body.IndexOf(':');

            return new()
            {
                Name = colon < 0 ? body : body[..colon],
                Constraint = colon < 0 ? null : body[(colon + 1)..].ToLowerInvariant(),
                IsOptional = optional,
                IsCatchAll = catchAll
            };
        }

        public bool TryConvert(string text, out object? value)
        {
            value = null;

            if (Literal is not null)
                return string.Equals(Literal, text, StringComparison.OrdinalIgnoreCase);

            var invariant = CultureInfo.InvariantCulture;
            bool ok;
            switch (Constraint)
            {
                case null: value = text; return true;
                case "nonfile": value = text; return text.Contains('.') is false;
                case "guid": ok = Guid.TryParse(text, out var g); value = g; return ok;
                case "int": ok = int.TryParse(text, NumberStyles.Integer, invariant, out var i); value = i; return ok;
                case "long": ok = long.TryParse(text, NumberStyles.Integer, invariant, out var l); value = l; return ok;
                case "bool": ok = bool.TryParse(text, out var b); value = b; return ok;
                case "datetime": ok = DateTime.TryParse(text, invariant, DateTimeStyles.None, out var dt); value = dt; return ok;
                case "decimal": ok = decimal.TryParse(text, NumberStyles.Number, invariant, out var m); value = m; return ok;
                case "double": ok = double.TryParse(text, NumberStyles.Float, invariant, out var d); value = d; return ok;
                case "float": ok = float.TryParse(text, NumberStyles.Float, invariant, out var f); value = f; return ok;
                default: throw new InvalidOperationException($"Unknown route constraint '{Constraint}'.");
            }
        }
    }
}
