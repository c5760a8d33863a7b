/*
 * Checks round trips through the conversation serializer and the wire serializer. A session runs a
 * scripted turn, and its conversation is snapshotted to JSON and reloaded with ids, roles, text,
 * status and title intact. Serializing the reloaded copy again gives the same JSON. Single
 * requests and events go to wire JSON and back. An attached file's bytes, read through its content
 * factory, appear base64-encoded in the outgoing request.
 */
namespace Bit.BlazorUI.AI.Tests;

public class SerializerTests
{
    [Fact]
    public async Task A_conversation_serializes_and_reloads()
    {
        var transport = new ScriptedTransport().Reply("Answer with `code`");
        await using var session = new BitAiChatSession(transport, null, new BitAiChatSessionOptions { Pacing = null! });
        await session.SubmitAsync("Question", null);
        session.Conversation.SetTitle("Chat 1");

        var json = BitAiConversationSerializer.ToJson(BitAiConversationSerializer.ToSnapshot(session.Conversation));
        var reloaded = BitAiConversationSerializer.FromJson(json);

        Assert.Equal(session.Conversation.ConversationId, reloaded.ConversationId);
        Assert.Equal("Chat 1", reloaded.Title);
        // Messages are compared in order as tuples of id, role value, text and status.
        Assert.Equal(session.Conversation.Messages.Select(m => (m.MessageId, m.Role.Value, m.GetText(), m.Status)),
                     reloaded.Messages.Select(m => (m.MessageId, m.Role.Value, m.GetText(), m.Status)));
        // The reloaded conversation serializes to exactly the same string, so nothing was lost or
        // reordered on the way.
        Assert.Equal(json, BitAiConversationSerializer.ToJson(BitAiConversationSerializer.ToSnapshot(reloaded)));
    }

    [Fact]
    public void Wire_requests_and_events_round_trip()
    {
        var conversation = new BitAiConversation();
        conversation.AddMessage(BitAiRole.User, "hello");
        // The request is built from the conversation's messages, snapshotted, and turned into a
        // JsonElement whose messages carry role strings and text parts.
        var request = BitAiWireSerializer.SerializeRequestToElement(BitAiWireSerializer.ToSnapshot(new BitAiRequest(conversation.Messages)));
        var message = request.GetProperty("messages")[0];
        Assert.Equal("user", message.GetProperty("role").GetString());
        Assert.Equal("hello", message.GetProperty("parts")[0].GetProperty("text").GetString());

        var delta = Assert.IsType<BitAiTextDeltaEvent>(BitAiWireSerializer.Deserialize("""{"type":"text.delta","partId":"p1","delta":"Hi"}"""));
        Assert.Equal(("p1", "Hi"), (delta.PartId, delta.Delta));
        // Serializing through the base BitAiEvent type with the default options writes the type
        // discriminator, so deserializing gives back an equal event.
        var again = BitAiWireSerializer.Deserialize(JsonSerializer.Serialize<BitAiEvent>(delta, BitAiConversationSerializerOptions.Default.Json));
        Assert.Equal(delta, again);
        // An event with an unrecognized type deserializes to null, while one with no type at all
        // throws JsonException.
        Assert.Null(BitAiWireSerializer.Deserialize("""{"type":"from.the.future"}"""));
        Assert.Throws<JsonException>(() => BitAiWireSerializer.Deserialize("""{"delta":"no type"}"""));
    }

    [Fact]
    public async Task A_file_attached_to_a_prompt_is_sent_with_its_bytes()
    {
        byte[] bytes = [1, 2, 3, 250];
        // The factory opens a new stream over the same bytes each time it is asked.
        var file = new BitAiAttachment("a1", "data.bin") { ContentFactory = _ => ValueTask.FromResult<Stream>(new MemoryStream(bytes)) };
        var transport = new ScriptedTransport().Reply("Got it");
        await using var session = new BitAiChatSession(transport, null, new BitAiChatSessionOptions { Pacing = null! });
        await session.SubmitAsync("Read this", [file]);

        // The asynchronous snapshot is used here because the attachment's bytes come from its
        // content factory.
        var request = BitAiWireSerializer.SerializeRequestToElement(await BitAiWireSerializer.ToSnapshotAsync(transport.Requests.Single()));

        var sent = request.GetProperty("messages")[0].GetProperty("attachments")[0];
        Assert.Equal("data.bin", sent.GetProperty("name").GetString());
        Assert.Equal(bytes, sent.GetProperty("data").GetBytesFromBase64());
    }
}
