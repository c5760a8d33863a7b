using System;
using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// The author of a message: an open set of names, of which user, assistant, system and tool are known.
/// </summary>
[JsonConverter(typeof(BitAiRoleJsonConverter))]
public readonly record struct BitAiRole
{
    public static BitAiRole User { get; } = new("user");
    public static BitAiRole Assistant { get; } = new("assistant");
    public static BitAiRole System { get; } = new("system");
    public static BitAiRole Tool { get; } = new("tool");

    public BitAiRole(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        Value = value.ToLowerInvariant();
    }

    public string Value => field ?? "user";

    public bool IsUser => Value == "user";
    public bool IsAssistant => Value == "assistant";
    public bool IsSystem => Value == "system";

    public override string ToString() => Value;
}
