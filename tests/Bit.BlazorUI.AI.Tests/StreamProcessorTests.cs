/*
 * Drives the conversation stream processor with wire events parsed from JSON and checks the reply
 * message it builds. BeginGeneration returns the reply, events are applied in order, and
 * EndGeneration closes the generation. The tests cover reasoning and text parts assembled from
 * deltas, usage totals, a tool result that arrives before its call, and merging of metadata.
 */
namespace Bit.BlazorUI.AI.Tests;

public class StreamProcessorTests
{
    private static void Apply(BitAiConversationStreamProcessor processor, params string[] events)
    {
        // Each string is deserialized and applied in the given order, as a stream would deliver
        // it.
        foreach (var e in events) processor.Apply(BitAiWireSerializer.Deserialize(e));
    }

    [Fact]
    public void Events_build_the_parts_of_the_reply()
    {
        var conversation = new BitAiConversation();
        var processor = new BitAiConversationStreamProcessor(conversation, null);
        var reply = processor.BeginGeneration();

        Apply(processor,
            """{"type":"part.started","partId":"r","kind":"reasoning"}""",
            """{"type":"reasoning.delta","partId":"r","delta":"Let me "}""",
            """{"type":"reasoning.delta","partId":"r","delta":"think."}""",
            """{"type":"part.completed","partId":"r"}""",
            """{"type":"text.delta","partId":"t","delta":"Hello "}""",
            """{"type":"text.delta","partId":"t","delta":"there"}""",
            """{"type":"usage.updated","usage":{"inputTokens":3,"outputTokens":5}}""",
            """{"type":"usage.updated","usage":{"inputTokens":0,"outputTokens":2}}""",
            """{"type":"message.completed","finishReason":"stop"}""");
        processor.EndGeneration();

        Assert.Same(reply, conversation.Messages.Single());
        Assert.Equal("Let me think.", reply.PartsOf<BitAiReasoningPart>().Single().Text);
        Assert.Equal("Hello there", reply.GetText());
        // Output tokens accumulate across the two updates, 5 then 2 giving 7, and input stays 3
        // after the update carrying 0.
        Assert.Equal((3, 7), (reply.Metadata.Usage.InputTokens, reply.Metadata.Usage.OutputTokens));
        Assert.Equal(BitAiMessageStatus.Complete, reply.Status);
        // No streamable part may still be marked as streaming after EndGeneration.
        Assert.All(reply.Parts.OfType<IBitAiStreamablePart>(), p => Assert.False(p.IsStreaming));
    }

    [Fact]
    public void A_tool_result_before_its_call_is_held_until_the_call_arrives()
    {
        var conversation = new BitAiConversation();
        var processor = new BitAiConversationStreamProcessor(conversation, null);
        var reply = processor.BeginGeneration();

        // A result for a call id that has not started yet creates no tool-call part.
        Apply(processor, """{"type":"tool_call.result","toolCallId":"c1","outcome":{"isSuccess":true,"text":"42"}}""");
        Assert.Empty(reply.PartsOf<BitAiToolCallPart>());

        Apply(processor,
            """{"type":"tool_call.started","toolCallId":"c1","toolName":"Answer"}""",
            """{"type":"tool_call.completed","toolCallId":"c1","arguments":{}}""");

        // Once the call starts and completes, the held result is attached to it with status
        // Completed.
        var call = reply.PartsOf<BitAiToolCallPart>().Single();
        Assert.Equal(BitAiToolCallStatus.Completed, call.Status);
        Assert.Equal("42", call.Result!.Text);
    }

    [Fact]
    public void A_metadata_event_with_an_empty_extra_keeps_the_recorded_extras()
    {
        var conversation = new BitAiConversation();
        var processor = new BitAiConversationStreamProcessor(conversation, null);
        var reply = processor.BeginGeneration();

        // The second event sets the model id, and its empty extra object leaves the region
        // recorded by the first event in place.
        Apply(processor,
            """{"type":"metadata","metadata":{"extra":{"region":"eu"}}}""",
            """{"type":"metadata","metadata":{"modelId":"m1","extra":{}}}""");

        Assert.Equal("m1", reply.Metadata.ModelId);
        Assert.Equal("eu", reply.Metadata.Extra!["region"]?.ToString());
    }
}
