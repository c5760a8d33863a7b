/*
 * Turns arbitrary values into BevToolsInspectedNode rows for the panel and opens them lazily by
 * path. Describe applies the session's value access: None hides every non-null value, Shallow
 * shows scalars but only the type of anything else, and Full builds a node that may be opened.
 * Children walks the path again from the root on every call. It stops at sensitive segments and at
 * MaxInspectionDepth, and marks a child circular when it is the same reference as a value on the
 * path. Node picks a display in a fixed order: registered formatters, then scalars, special
 * handles, dictionaries, collections and plain objects. Any exception while describing becomes an
 * Error row.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace Bit.BevTools;

/// <summary>
/// Describes the app's values for the panel: one row per value, children read on demand by path, with the
/// session's value access, the redaction of sensitive names and the extensions' formatters applied.
/// </summary>
/// <remarks>A path is the names of the members (or <c>[index]</c> of items) from the root, joined by '/'.</remarks>
public sealed partial class BevToolsObjectInspector
{
    private readonly BevToolsSession _session;

    internal BevToolsObjectInspector(BevToolsSession session) => _session = session;

    public BevToolsValueAccess ValueAccess => _session.ValueAccess;

    private BevToolsOptions Options => _session.Options;

    /// <summary>The row of one value, under the session's value access.</summary>
    public BevToolsInspectedNode Describe(string? name, object? value, string path, MemberInfo? member = null)
    {
        // A null name becomes "value" and is then checked by the redactor like any other name.
        name ??= "value";
        // Redaction by name, or by BevToolsIgnoreAttribute on the member, wins over every value
        // access level.
        if (_session.Redactor.IsSensitiveName(name) || member?.IsDefined(typeof(BevToolsIgnoreAttribute), true) == true)
            return Redacted(name, value?.GetType(), path);
        // Null counts as scalar, so under Shallow it still reaches Node and shows "null". Under
        // Full the depth comes from the path: "a/b" is depth 2, so a value that deep cannot open
        // past MaxInspectionDepth.
        return ValueAccess switch
        {
            BevToolsValueAccess.None => value is null ? Node(name, null, path, 0) : new(name, TypeName(value.GetType()), "hidden", BevToolsNodeKind.Redacted, path, false),
            BevToolsValueAccess.Shallow when !IsScalar(value) => new(name, TypeName(value!.GetType()), TypeName(value.GetType()), BevToolsNodeKind.Object, path, false),
            _ => Node(name, value, path, Depth(path)),
        };
    }

    /// <summary>A value BevTools recorded itself (event data, request metadata): shown whatever the value access, still redacted by name.</summary>
    public BevToolsInspectedNode DescribeMetadata(string key, object? value)
        => _session.Redactor.IsSensitiveName(key) ? Redacted(key, value?.GetType(), "") : Node(key, value, "", Options.MaxInspectionDepth);

    /// <summary>A value that is gone, of which only its type, its text and its item count were kept.</summary>
    public BevToolsInspectedNode DescribeDetached(string name, Type type, string? text, int? count)
    {
        if (_session.Redactor.IsSensitiveName(name))
            return Redacted(name, type, "");
        var kind = KindOf(type);
        // A string keeps its kept text as it is, while any other text goes through RedactText.
        // Both are cut to MaxStringLength, and a missing text shows the type name.
        var display = text is null ? TypeName(type) : Truncate(kind == BevToolsNodeKind.String ? text : BevToolsRedactor.RedactText(text));
        return new(name, TypeName(type), display, kind, "", false, count);
    }

    /// <summary>A value that was never read, because the session did not allow it.</summary>
    public BevToolsInspectedNode DescribeUnread(string name, Type? type)
        => new(name, type is null ? "" : TypeName(type), "not read", BevToolsNodeKind.Redacted, "", false);

    /// <summary>The rows under the value at <paramref name="path"/> of <paramref name="root"/>.</summary>
    public IReadOnlyList<BevToolsInspectedNode> Children(object? root, string path)
    {
        // Only Full access opens values; None and Shallow give no children at all.
        if (ValueAccess != BevToolsValueAccess.Full)
            return [];
        // Holds each reference-type value from the root down to the target. Value types are left
        // out because the reference comparison below could never match them.
        var ancestors = new List<object> { };
        var value = root;
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // A sensitive segment ends the walk, so nothing under a redacted member is listed even
            // when its path is given.
            if (value is null || _session.Redactor.IsSensitiveName(segment))
                return [];
            if (!value.GetType().IsValueType)
                ancestors.Add(value);
            // A segment that names no readable member, or an index past the end, yields no rows.
            if (!TryChild(value, segment, out value))
                return [];
        }
        // The check is on the parent's path. With MaxInspectionDepth 3, a path of depth 3 yields
        // no rows, which matches Node giving that value canOpen false.
        if (value is null || Depth(path) >= Options.MaxInspectionDepth)
            return [];
        if (!value.GetType().IsValueType)
            ancestors.Add(value);

        var rows = new List<BevToolsInspectedNode>();
        // For dictionary entries the segment is the entry's position and the label is its key.
        // TryChild finds the entry again by skipping that many entries.
        foreach (var (segment, label, child, error) in Members(value))
        {
            // Root children get bare segments and deeper ones are joined with '/': "Items", then
            // "Items/[0]".
            var childPath = path.Length == 0 ? segment : path + "/" + segment;
            // The checks run in order: a read error first, then redaction by label (the key, for
            // dictionaries), then the circular check against the ancestors.
            if (error is not null)
                rows.Add(new(label, "", error, BevToolsNodeKind.Error, childPath, false));
            else if (_session.Redactor.IsSensitiveName(label))
                rows.Add(Redacted(label, child?.GetType(), childPath));
            else if (child is not null && !child.GetType().IsValueType && ancestors.Any(a => ReferenceEquals(a, child)))
                rows.Add(new(label, TypeName(child.GetType()), "circular reference", BevToolsNodeKind.Circular, childPath, true));
            else
                rows.Add(Node(label, child, childPath, Depth(childPath)));
        }
        return rows;
    }

    /// <summary>The lines of a list of strings in event data, each redacted; null when the value is no such list.</summary>
    public IEnumerable<string>? EventDataItems(IReadOnlyDictionary<string, object?>? data, string key, object? value)
    {
        // A plain string is IEnumerable<char>, not IEnumerable<string>, so it returns null here.
        if (value is not IEnumerable<string> items || _session.Redactor.IsSensitiveName(key))
            return null;
        return items.Select(item =>
        {
            // "Name: value" lines (headers, claims) hide the value of a sensitive name.
            var colon = item.IndexOf(':');
            // colon > 0 needs a non-empty name. "Authorization: Bearer x" becomes "Authorization:
            // ***" when the redactor flags that name, and other lines go through RedactText.
            return colon > 0 && _session.Redactor.IsSensitiveName(item[..colon]) ? item[..colon] + ": ***" : BevToolsRedactor.RedactText(item);
        });
    }

    /// <summary>Whether a value of the type may be shown through its ToString: simple values and types that write their own.</summary>
    public bool MayShowToString(Type type)
    {
        if (IsScalarType(type))
            return true;
        // Looks for a public parameterless ToString. One declared by object or ValueType only
        // gives the type name, so it does not count.
        var method = type.GetMethod(nameof(ToString), BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes);
        return method is not null && method.DeclaringType != typeof(object) && method.DeclaringType != typeof(ValueType)
            && !type.IsDefined(typeof(BevToolsIgnoreAttribute), true);
    }

    /// <summary>
    /// The root path "" is depth 0, "a" is 1 and "a/b" is 2.
    /// </summary>
    private static int Depth(string path) => path.Length == 0 ? 0 : path.Count(c => c == '/') + 1;

    private BevToolsInspectedNode Redacted(string name, Type? type, string path)
        => new(name, type is null ? "" : TypeName(type), "***", BevToolsNodeKind.Redacted, path, false);

    private BevToolsInspectedNode Node(string name, object? value, string path, int depth)
    {
        if (value is null)
            return new(name, "", "null", BevToolsNodeKind.Null, path, false);
        var type = value.GetType();
        var typeName = TypeName(type);
        try
        {
            // BevToolsIgnoreAttribute on the value's type hides it even under Full access.
            if (type.IsDefined(typeof(BevToolsIgnoreAttribute), true))
                return Redacted(name, type, path);
            // Formatters come before every built-in display, strings included, and their output is
            // truncated too.
            if (Formatter(type) is { } formatter)
                return new(name, typeName, Truncate(formatter(value)), BevToolsNodeKind.Special, path, false);
            // Items at the depth limit are still described but cannot be opened.
            var canOpen = depth < Options.MaxInspectionDepth;
            switch (value)
            {
                case string text:
                    return new(name, typeName, Truncate(text), BevToolsNodeKind.String, path, false);
                case Enum:
                    return new(name, typeName, value.ToString()!, BevToolsNodeKind.Enum, path, false);
                case bool flag:
                    return new(name, typeName, flag ? "true" : "false", BevToolsNodeKind.Primitive, path, false);
                // Scalar IFormattable values such as numbers, dates and Guid are written with the
                // invariant culture, so the display does not depend on the thread's culture.
                case IFormattable formattable when IsScalarType(type):
                    return new(name, typeName, formattable.ToString(null, CultureInfo.InvariantCulture), BevToolsNodeKind.Primitive, path, false);
            }
            // Scalars that are not IFormattable, such as Uri, fall back to plain ToString.
            if (IsScalarType(type))
                return new(name, typeName, value.ToString() ?? "", BevToolsNodeKind.Primitive, path, false);
            if (SpecialDisplay(value) is { } special)
                return new(name, typeName, special, BevToolsNodeKind.Special, path, false);
            // Dictionaries are tested before IEnumerable because they are enumerable too. An empty
            // dictionary cannot be opened.
            if (value is IDictionary dictionary)
                return new(name, typeName, $"{{{dictionary.Count}}}", BevToolsNodeKind.Dictionary, path, canOpen && dictionary.Count > 0, dictionary.Count);
            if (value is IEnumerable enumerable)
            {
                var count = value is ICollection collection ? collection.Count : (int?)null;
                // A sequence that is not an ICollection has no count and shows "[…]". It stays
                // openable because count != 0 holds for null.
                return new(name, typeName, count is null ? "[…]" : $"[{count}]", BevToolsNodeKind.Collection, path, canOpen && count != 0, count);
            }
            // Any object below the depth limit can be opened, even one with no readable members.
            return new(name, typeName, MayShowToString(type) ? Truncate(value.ToString() ?? typeName) : typeName, BevToolsNodeKind.Object, path, canOpen);
        }
        catch (Exception ex)
        {
            // Exceptions from formatters, ToString or Count become an Error row with the
            // exception's type and message, instead of failing the whole tree.
            return new(name, typeName, ex.GetType().Name + ": " + ex.Message, BevToolsNodeKind.Error, path, false);
        }
    }

    private BevToolsValueFormatter? Formatter(Type type)
    {
        // The formatter table comes from the registry, shared by every session that uses it.
        var formatters = _session.Registry.Formatters;
        if (formatters.Count == 0)
            return null;
        // The exact type is tried first, then each base class, then the interfaces. The first
        // match wins, so a formatter for a base class beats one for an interface.
        for (var t = type; t is not null; t = t.BaseType)
            if (formatters.TryGetValue(t, out var formatter))
                return formatter;
        return type.GetInterfaces().Select(i => formatters.GetValueOrDefault(i)).FirstOrDefault(f => f is not null);
    }

    /// <summary>Values whose content is code or a handle, not data: shown, never opened.</summary>
    private static string? SpecialDisplay(object value) => value switch
    {
        Type type => "typeof(" + BevToolsTypeNames.Short(type) + ")",
        Delegate d => BevToolsTypeNames.Short(d.GetType()) + " → " + d.Method.Name,
        EventCallback callback => callback.HasDelegate ? "EventCallback (set)" : "EventCallback (empty)",
        ElementReference element => "ElementReference " + element.Id,
        Task task => "Task (" + task.Status + ")",
        CancellationToken token => token.IsCancellationRequested ? "cancelled" : "CancellationToken",
        IServiceProvider => "IServiceProvider",
        MemberInfo member => member.Name,
        _ when value.GetType() is { IsGenericType: true } t && t.GetGenericTypeDefinition() == typeof(EventCallback<>) => "EventCallback<" + BevToolsTypeNames.Short(t.GetGenericArguments()[0]) + ">",
        _ => null,
    };

    /// <summary>
    /// Null counts as scalar, which lets Shallow access show it.
    /// </summary>
    private static bool IsScalar(object? value) => value is null || IsScalarType(value.GetType());

    private static bool IsScalarType(Type type)
    {
        // Nullable<T> is unwrapped so that int? counts like int when a Type is passed in directly.
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset)
            || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(DateOnly) || type == typeof(TimeOnly) || type == typeof(Uri);
    }

    private static BevToolsNodeKind KindOf(Type type)
        => type == typeof(string) ? BevToolsNodeKind.String
         : type.IsEnum ? BevToolsNodeKind.Enum
         : IsScalarType(type) ? BevToolsNodeKind.Primitive
         : typeof(IDictionary).IsAssignableFrom(type) ? BevToolsNodeKind.Dictionary
         : typeof(IEnumerable).IsAssignableFrom(type) ? BevToolsNodeKind.Collection
         : BevToolsNodeKind.Object;

    private static string TypeName(Type type) => BevToolsTypeNames.Short(type);

    /// <summary>
    /// Cuts at MaxStringLength and adds an ellipsis, so the result can be one character longer than
    /// the limit.
    /// </summary>
    private string Truncate(string text)
        => text.Length <= Options.MaxStringLength ? text : text[..Options.MaxStringLength] + "…";

    /// <summary>The readable members of a value: items of a collection, entries of a dictionary, else public properties and fields.</summary>
    private IEnumerable<(string Segment, string Label, object? Value, string? Error)> Members(object value)
    {
        // At least one item is listed even when MaxCollectionItems is zero or negative.
        var max = Math.Max(1, Options.MaxCollectionItems);
        if (value is IDictionary dictionary)
        {
            var i = 0;
            foreach (DictionaryEntry entry in dictionary)
            {
                if (i >= max) yield break;
                // A null key is labelled "null", and keys are formatted with the invariant
                // culture.
                yield return ("[" + i + "]", Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? "null", entry.Value, null);
                i++;
            }
            yield break;
        }
        // A string is enumerable, but it is never split into characters.
        if (value is IEnumerable enumerable and not string)
        {
            var i = 0;
            foreach (var item in enumerable)
            {
                if (i >= max) yield break;
                yield return ("[" + i + "]", "[" + i + "]", item, null);
                i++;
            }
            yield break;
        }
        // Properties come before fields, in reflection order. A getter that throws gives an Error
        // row for that member only.
        foreach (var member in ReadableMembers(value.GetType()))
        {
            object? child = null;
            string? error = null;
            try
            {
                child = member is PropertyInfo property ? property.GetValue(value) : ((FieldInfo)member).GetValue(value);
            }
            catch (Exception ex)
            {
                // PropertyInfo.GetValue wraps a getter's exception in TargetInvocationException,
                // so the inner cause is the one shown.
                var inner = ex is TargetInvocationException { InnerException: { } cause } ? cause : ex;
                error = inner.GetType().Name + ": " + inner.Message;
            }
            yield return (member.Name, member.Name, child, error);
        }
    }

    /// <summary>
    /// Indexers are skipped because they need arguments. Members marked with
    /// BevToolsIgnoreAttribute are skipped both for listing and for walking a path.
    /// </summary>
    private static IEnumerable<MemberInfo> ReadableMembers(Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(BevToolsIgnoreAttribute), true))
            .Cast<MemberInfo>()
            .Concat(type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsDefined(typeof(BevToolsIgnoreAttribute), true)));

    private bool TryChild(object value, string segment, out object? child)
    {
        child = null;
        // A "[n]" segment selects by position. A bracketed segment that does not parse falls
        // through to a lookup by member name.
        if (segment.StartsWith('[') && segment.EndsWith(']') && int.TryParse(segment[1..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
        {
            if (value is IDictionary dictionary)
            {
                // Enumerates entries up to the index on each walk, matching the position Members
                // gave as the segment.
                var entry = dictionary.Cast<DictionaryEntry>().Skip(index).Take(1).ToList();
                if (entry.Count == 0) return false;
                child = entry[0].Value;
                return true;
            }
            if (value is IEnumerable enumerable)
            {
                // The sequence is enumerated again on each walk, so the item found is the one at
                // that position now.
                foreach (var item in enumerable)
                {
                    if (index-- == 0)
                    {
                        child = item;
                        return true;
                    }
                }
                return false;
            }
        }
        // Uses ReadableMembers, so a path can only reach members the listing could show.
        var member = ReadableMembers(value.GetType()).FirstOrDefault(m => m.Name == segment);
        if (member is null)
            return false;
        try
        {
            child = member is PropertyInfo property ? property.GetValue(value) : ((FieldInfo)member).GetValue(value);
            return true;
        }
        catch
        {
            // A throwing getter ends the walk with no rows rather than an error row.
            return false;
        }
    }
}
