namespace Bit.BlazorUI;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// What a tool advertises about itself: the contract the model sees.
/// <br />
/// This is deliberately about the tool, not the host that runs it — a tool must work unchanged
/// whether it is invoked locally, by a remote agent, or from a dry-run, so nothing here names any
/// of those worlds.
/// </summary>
public sealed record BitAiToolDefinition
{
    /// <summary>
    /// Creates a definition for the tool named <paramref name="name" />.
    /// </summary>
    /// <param name="name">The wire name the model cites in its tool calls.</param>
    public BitAiToolDefinition(string name)
    {
        // The name is mandatory because it is the only link between a model's tool call and this
        // definition. Null, empty or whitespace-only names throw here.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Name has no setter or init accessor, so it is fixed at construction. A with-expression
        // copies it but cannot change it, so derived definitions keep the same wire name.
        this.Name = name;
    }

    /// <summary>
    /// The wire name the model uses to cite this tool in tool calls.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// A short human label; null falls back to <see cref="Name" />.
    /// </summary>
    public string? Title { get; init; }

    /// <summary>
    /// What the tool does and when to use it. This is what the model reads to decide whether to
    /// call it, so it deserves the same care as a prompt.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// The JSON Schema for the tool's arguments. Null means the tool takes no arguments; an empty
    /// JSON object `{}` is not the same thing as null.
    /// </summary>
    public JsonElement? ParametersSchema { get; init; }

    /// <summary>
    /// What running the tool can do to the world.
    /// </summary>
    public BitAiToolRisk Risk { get; init; }

    /// <summary>
    /// Whether a human must approve each call. Null leaves the decision to the caller.
    /// </summary>
    public bool? RequiresApproval { get; init; }

    /// <summary>
    /// A hint for interfaces that show a glyph beside the tool.
    /// </summary>
    public string? Icon { get; init; }

    /// <summary>
    /// Presentation-independent details. Keep JSON-native values in it, so every sink can persist
    /// the definition without a conversion.
    /// </summary>
    public IReadOnlyDictionary<string, object>? Metadata { get; init; }

    /// <summary>
    /// Title, then name: the order a user scans.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => this.Title ?? this.Name;
};
