using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Bit.BlazorUI;

/// <summary>
/// Provider-shared helpers that serialize the strongly-typed BitAiConversation payloads into JSON
/// elements compatible with the existing AI SDK UI wire protocol.
/// </summary>
public static class BitAiWireSerializer
{
    /// <summary>
    /// Deserializes a <see cref="BitAiEvent"/> from a JSON string.
    /// </summary>
    public static BitAiEvent Deserialize(string json, BitAiConversationSerializerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The result is forced non-null, so a JSON literal null produces a null event despite the
        // non-nullable return type.
        return JsonSerializer.Deserialize<BitAiEvent>(json, TypeInfo<BitAiEvent>(options))!;
    }

    /// <summary>
    /// Deserializes a <see cref="BitAiEvent"/> from a <see cref="JsonElement"/>.
    /// </summary>
    public static BitAiEvent Deserialize(JsonElement json, BitAiConversationSerializerOptions? options = null)
    {
        return JsonSerializer.Deserialize<BitAiEvent>(json, TypeInfo<BitAiEvent>(options))!;
    }

    /// <summary>
    /// Converts a model-bound <see cref="BitAiRequest"/> into a stable, JSON-friendly snapshot. Attachments
    /// that provide neither <see cref="BitAiAttachment.Url"/> nor cached data but have a
    /// <see cref="BitAiAttachment.ContentFactory"/> are materialized via <see cref="BitAiAttachment.ReadAllBytesAsync"/>
    /// so the resulting snapshot is self-contained at the process boundary.
    /// </summary>
    public static async ValueTask<BitAiRequestSnapshot> ToSnapshotAsync(BitAiRequest request, BitAiConversationSerializerOptions? options = null, CancellationToken cancellationToken = default)
    {
        var snapshot = ToSnapshot(request, options);

        BitAiMessageSnapshot[]? messages = null;
        for (var mi = 0; mi < snapshot.Messages.Count; mi++)
        {
            var message = snapshot.Messages[mi];
            BitAiAttachment[]? attachments = null;
            for (var ai = 0; ai < message.Attachments.Count; ai++)
            {
                var attachment = message.Attachments[ai];
                // Only attachments with no data, no URL and a content factory are read; null
                // entries and attachments that already carry data or a URL are left as they are.
                if (attachment is null || attachment.Data is not null || attachment.Url is not null || attachment.ContentFactory is null)
                {
                    continue;
                }

                // Reading happens before any copy is made, so if the read throws or is cancelled
                // no partial snapshot is produced.
                var bytes = await attachment.ReadAllBytesAsync(cancellationToken).ConfigureAwait(false);
                // The attachment array is copied only on the first attachment that needs reading,
                // so messages with nothing to materialize keep their original list and allocate
                // nothing.
                attachments ??= message.Attachments.ToArray();
                // A size already set on the attachment is kept; otherwise the byte count is used,
                // e.g. a 2048-byte read with no Size gives Size = 2048.
                attachments[ai] = attachment with { Data = bytes, Size = attachment.Size ?? bytes.Length };
            }

            if (attachments is not null)
            {
                // The message array is copied lazily as well, and only the messages with changed
                // attachments are replaced, so when nothing is read the snapshot from ToSnapshot
                // is returned unchanged.
                messages ??= snapshot.Messages.ToArray();
                messages[mi] = message with { Attachments = attachments };
            }
        }

        return messages is null ? snapshot : snapshot with { Messages = messages };
    }

    /// <summary>
    /// Converts a model-bound <see cref="BitAiRequest"/> into a stable, JSON-friendly snapshot. Synchronous
    /// variant that does not read asynchronous attachment content; binary payloads configured only through
    /// <see cref="BitAiAttachment.ContentFactory"/> remain unmaterialized,
    /// so prefer <see cref="ToSnapshotAsync"/> when the snapshot will cross a process boundary.
    /// </summary>
    public static BitAiRequestSnapshot ToSnapshot(BitAiRequest request, BitAiConversationSerializerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        options ??= BitAiConversationSerializerOptions.Default;
        return new BitAiRequestSnapshot
        {
            ConversationId = request.ConversationId,
            Messages = [.. request.Messages.Select(m => BitAiConversationSerializer.ToMessageSnapshot(m, options))],
            Options = request.Options,
            Tools = request.Tools is { Count: > 0 } ? request.Tools : null,
            Context = BitAiConversationSerializer.ToJsonDictionary(request.Context, options.Json)
        };
    }

    /// <summary>
    /// Serializes a pure-data <see cref="BitAiRequestSnapshot"/> into the request body sent to provider services.
    /// </summary>
    public static JsonElement SerializeRequestToElement(BitAiRequestSnapshot snapshot, BitAiConversationSerializerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return JsonSerializer.SerializeToElement(snapshot, TypeInfo<BitAiRequestSnapshot>(options));
    }

    /// <summary>
    /// Serializes a <see cref="BitAiApprovalResponse"/> into the body sent to an approval callback endpoint.
    /// </summary>
    public static JsonElement SerializeApprovalToElement(BitAiApprovalResponse response, BitAiConversationSerializerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(response);
        return JsonSerializer.SerializeToElement(response, TypeInfo<BitAiApprovalResponse>(options));
    }

    internal static JsonTypeInfo<T> TypeInfo<T>(BitAiConversationSerializerOptions? options)
    {
        // A null options argument falls back to the default options, so every public entry point
        // resolves type metadata the same way.
        return BitAiConversationSerializer.TypeInfo<T>((options ?? BitAiConversationSerializerOptions.Default).Json);
    }
}
