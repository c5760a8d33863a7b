using System.Reflection;

namespace Bit.BlazorUI;

/// <summary>
/// A component the model may ask for by name, registered in the app's <see cref="IBitAiGenerativeUiRegistry"/>.
/// </summary>
public sealed record BitAiGenerativeComponent(string Name, Type ComponentType);

/// <summary>
/// One model property that could not be bound to the component.
/// </summary>
public sealed record BitAiGenerativeBindError(string? ComponentName, string PropertyName, Type? ExpectedType, BitAiGenerativeBindErrorKind Kind, string? Detail = null);

/// <summary>
/// The parameters bound from the model's props, with what failed and what was left unused.
/// </summary>
public sealed record BitAiGenerativeBindResult(IReadOnlyDictionary<string, object?> Parameters,
    IReadOnlyList<BitAiGenerativeBindError> Failures, IReadOnlyList<string> IgnoredProperties);

/// <summary>
/// Binds the JSON props a model sent to the <c>[Parameter]</c> properties of the component it named.
/// </summary>
public static class BitAiGenerativePropsBinder
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static BitAiGenerativeBindResult Bind(BitAiGenerativeComponent component, JsonElement? props)
    {
        ArgumentNullException.ThrowIfNull(component);

        var parameters = new Dictionary<string, object?>(StringComparer.Ordinal);
        var failures = new List<BitAiGenerativeBindError>();
        var ignored = new List<string>();

        var targets = component.ComponentType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                             .Where(p => p.CanWrite && p.GetCustomAttribute<ParameterAttribute>() is { CaptureUnmatchedValues: false })
                                             .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

        if (props is { ValueKind: not JsonValueKind.Object and not JsonValueKind.Undefined and not JsonValueKind.Null })
        {
            failures.Add(new(component.Name, string.Empty, null, BitAiGenerativeBindErrorKind.Unreadable));
            return new(parameters, failures, ignored);
        }

        if (props is { ValueKind: JsonValueKind.Object } json)
        {
            foreach (var property in json.EnumerateObject())
            {
                if (targets.TryGetValue(property.Name, out var target) is false)
                {
                    ignored.Add(property.Name);
                    continue;
                }

                try
                {
                    parameters[target.Name] = property.Value.Deserialize(target.PropertyType, JsonOptions);
                }
                catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException)
                {
                    failures.Add(new(component.Name, target.Name, target.PropertyType, BitAiGenerativeBindErrorKind.Unreadable, e.Message));
                }
            }
        }

        foreach (var target in targets.Values)
        {
            if (target.GetCustomAttribute<EditorRequiredAttribute>() is not null && parameters.ContainsKey(target.Name) is false
                && failures.Any(f => f.PropertyName == target.Name) is false)
            {
                failures.Add(new(component.Name, target.Name, target.PropertyType, BitAiGenerativeBindErrorKind.Missing));
            }
        }

        return new(parameters, failures, ignored);
    }
}
