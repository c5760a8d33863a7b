namespace Bit.BlazorUI;

/// <summary>A set of parameters cascaded to the components of one kind.</summary>
public interface IBitComponentParams
{
    string Name { get; }
}

/// <summary>The members a generated params class adds for comparing and merging cascades.</summary>
public interface IBitGeneratedParams
{
    object? TakeSnapshot();
    IBitComponentParams? MergeOver(IBitComponentParams basis);
}

/// <summary>Names the cascading values of the params classes (<c>BitParams.&lt;Component&gt;</c>).</summary>
public static class BitParams
{
}

/// <summary>The base parameters a cascade may set on a component; null means "not set".</summary>
public class BitComponentBaseParams : IBitComponentParams
{
    /// <summary>The cascading value name: <c>BitParams.&lt;Component&gt;</c>.</summary>
    public virtual string Name => $"{nameof(BitParams)}.{(GetType().Name.EndsWith("Params") ? GetType().Name[..^6] : GetType().Name)}";

    public string? AriaLabel { get; set; }
    public string? Class { get; set; }
    public BitDir? Dir { get; set; }
    public bool? Disabled { get; set; }
    public bool? ForceAnimation { get; set; }
    public Dictionary<string, object>? HtmlAttributes { get; set; }
    public string? Id { get; set; }
    public string? Style { get; set; }
    public string? TabIndex { get; set; }
    public BitVisibility? Visibility { get; set; }

    /// <summary>Gives the component each base value it did not get from the markup.</summary>
    public void UpdateBaseParameters(BitComponentBase component)
    {
        if (component is null) return;

        if (AriaLabel is not null && component.IsSetByMarkupInternal(nameof(AriaLabel)) is false) component.AriaLabel = AriaLabel;
        if (Class is not null && component.IsSetByMarkupInternal(nameof(Class)) is false) component.Class = Class;
        if (Dir is not null && component.IsSetByMarkupInternal(nameof(Dir)) is false) component.Dir = Dir;
        if (Disabled is not null && component.IsSetByMarkupInternal(nameof(Disabled)) is false) component.Disabled = Disabled.Value;
        if (ForceAnimation is not null && component.IsSetByMarkupInternal(nameof(ForceAnimation)) is false) component.ForceAnimation = ForceAnimation.Value;
        if (HtmlAttributes is not null)
        {
            foreach (var (key, value) in HtmlAttributes) component.HtmlAttributes.TryAdd(key, value);
        }
        if (Id is not null && component.IsSetByMarkupInternal(nameof(Id)) is false) component.Id = Id;
        if (Style is not null && component.IsSetByMarkupInternal(nameof(Style)) is false) component.Style = Style;
        if (TabIndex is not null && component.IsSetByMarkupInternal(nameof(TabIndex)) is false) component.TabIndex = TabIndex;
        if (Visibility is not null && component.IsSetByMarkupInternal(nameof(Visibility)) is false) component.Visibility = Visibility.Value;
    }
}

/// <summary>Builds comparable snapshots of cascaded parameter values.</summary>
public static class BitParamsSnapshot
{
    /// <summary>A snapshot of an object of <paramref name="type"/> made of the given member values.</summary>
    public static object Object(Type type, params object?[] values) => new Snapshot(type, values);

    /// <summary>A snapshot of any value: dictionaries and plain objects are expanded up to a depth of 16.</summary>
    public static object? Of(object? value, int depth)
    {
        if (value is null || depth >= 16 || value is string || value.GetType().IsValueType || value is Delegate) return value;

        if (value is System.Collections.IDictionary dictionary)
        {
            var entries = new List<object?>();
            foreach (System.Collections.DictionaryEntry entry in dictionary)
            {
                entries.Add(Object(typeof(KeyValuePair<object, object>), entry.Key, Of(entry.Value, depth + 1)));
            }
            return Object(value.GetType(), [.. entries.OrderBy(e => ((Snapshot)e!).Values[0]?.ToString(), StringComparer.Ordinal)]);
        }

        if (value is IBitGeneratedParams generated && generated.TakeSnapshot() is { } snapshot) return snapshot;

        var properties = value.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                                        .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                                        .OrderBy(p => p.Name, StringComparer.Ordinal);
        return Object(value.GetType(), [.. properties.Select(p => Of(p.GetValue(value), depth + 1))]);
    }

    /// <summary>The attributes of <paramref name="a"/> over those of <paramref name="b"/>.</summary>
    public static Dictionary<string, object>? MergeAttributes(Dictionary<string, object>? a, Dictionary<string, object>? b)
    {
        if (a is null) return b;
        if (b is null) return a;

        var merged = new Dictionary<string, object>(b);
        foreach (var (key, value) in a) merged[key] = value;
        return merged;
    }

    private sealed class Snapshot(Type type, object?[] values)
    {
        public object?[] Values { get; } = values;

        public override bool Equals(object? obj)
            => obj is Snapshot other && other.GetType() == GetType() && type == other.SnapshotType && Values.SequenceEqual(other.Values);

        private Type SnapshotType => type;

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(type);
            foreach (var value in Values) hash.Add(value);
            return hash.ToHashCode();
        }
    }
}

/// <summary>Marks a parameter whose change resets the class builder.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ResetClassBuilderAttribute : Attribute;

/// <summary>Marks a parameter whose change resets the style builder.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ResetStyleBuilderAttribute : Attribute;

/// <summary>Marks a member the params generator leaves out.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
public sealed class IgnoreAttribute : Attribute;
