using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// The pure-data form of a request sent to a provider service.
/// </summary>
public sealed record BitAiRequestSnapshot
{
    public string? ConversationId { get; init; }

    public IReadOnlyList<BitAiMessageSnapshot> Messages { get; init; } = Array.Empty<BitAiMessageSnapshot>();

    public BitAiRequestOptions? Options { get; init; }

    public IReadOnlyList<BitAiToolDefinition>? Tools { get; init; }

    public IReadOnlyDictionary<string, JsonElement>? Context { get; init; }
}
