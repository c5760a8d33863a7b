/*
 * Tests drive a BitAiChatSession against a ScriptedTransport, whose queued turns are streams of
 * JSON event strings, and check the resulting conversation, message statuses and the requests the
 * transport recorded. Some tests await the submit at once. Others start it, poll the conversation
 * every 5 ms until the streamed state they need appears, act on the running session, and only then
 * await the submit. Each session is disposed with await using.
 */
namespace Bit.BlazorUI.AI.Tests;

public class ChatSessionTests
{
    /// <summary>
    /// Every test builds its session through this helper, passing null as the second constructor
    /// argument and options whose Pacing is set to null.
    /// </summary>
    private static BitAiChatSession Session(ScriptedTransport transport)
        => new(transport, null, new BitAiChatSessionOptions { Pacing = null! });

    [Fact]
    public async Task A_prompt_is_sent_and_the_reply_streams_into_the_conversation()
    {
        // Reply queues one scripted turn that streams the given string, and the markdown stars
        // come back verbatim in the reply text.
        var transport = new ScriptedTransport().Reply("Hello **world**");
        await using var session = Session(transport);

        var sent = await session.SubmitAsync("Hi there", null);

        Assert.NotNull(sent);
        // The conversation holds one user message plus one assistant reply.
        Assert.Equal(2, session.Conversation.Messages.Count);
        var reply = session.Conversation.Messages[1];
        Assert.True(reply.Role.IsAssistant);
        Assert.Equal("Hello **world**", reply.GetText());
        Assert.Equal(BitAiMessageStatus.Complete, reply.Status);
        Assert.False(session.IsGenerating);
        // The transport saw exactly one request with exactly one message and one textual part, so
        // the prompt went out unchanged.
        Assert.Equal("Hi there", transport.Requests.Single().Messages.Single().Parts.OfType<IBitAiTextualPart>().Single().Text);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData(null)]
    public async Task An_empty_prompt_is_not_sent(string? text)
    {
        // No reply is queued here, so any request that reached the transport would show up in
        // Requests.
        var transport = new ScriptedTransport();
        await using var session = Session(transport);

        Assert.Null(await session.SubmitAsync(text, null));
        Assert.Empty(session.Conversation.Messages);
        Assert.Empty(transport.Requests);
    }

    [Fact]
    public async Task The_conversation_tells_its_listeners_when_a_prompt_is_added()
    {
        await using var session = Session(new ScriptedTransport().Reply("Hello"));
        var changes = 0;
        session.Conversation.Changed += _ => changes++;

        await session.SubmitAsync("Hi there", null);

        Assert.Equal(3, changes); // the prompt, its title and the reply
    }

    [Fact]
    public async Task Stop_cancels_the_running_reply()
    {
        var transport = new ScriptedTransport();
        // The enqueued turn ignores its first argument and streams from Endless, which can only
        // end through the token.
        transport.Turns.Enqueue((_, ct) => Endless(ct));
        await using var session = Session(transport);

        // The submit is not awaited yet. The loop below polls until the assistant message exists
        // and holds streamed text, so Stop lands mid-reply rather than before the turn starts.
        var submit = session.SubmitAsync("Tell me everything", null);
        while (session.Conversation.Messages.Count < 2 || session.Conversation.Messages[1].GetText().Length == 0) await Task.Delay(5);
        session.Stop();
        await submit;

        Assert.False(session.IsGenerating);
        // Stopping keeps the partial reply as the second message and marks it Cancelled.
        Assert.Equal(BitAiMessageStatus.Cancelled, session.Conversation.Messages[1].Status);

        static async IAsyncEnumerable<string> Endless([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            // The script opens an assistant message and a text part t1, then keeps appending "more
            // " deltas.
            yield return """{"type":"message.started","role":"assistant"}""";
            yield return """{"type":"part.started","partId":"t1","kind":"text"}""";
            while (true)
            {
                yield return """{"type":"text.delta","partId":"t1","delta":"more "}""";
                // The delay observes the token, so cancelling the session's token ends this
                // otherwise endless loop.
                await Task.Delay(10, ct);
            }
        }
    }

    [Fact]
    public async Task Edit_regenerate_and_retry_replace_the_reply()
    {
        var transport = new ScriptedTransport().Reply("first");
        await using var session = Session(transport);
        await session.SubmitAsync("question", null);
        var user = session.Conversation.Messages[0];

        transport.Reply("after edit");
        // Editing replaces both the prompt text and the reply after it, so the conversation stays
        // at two messages.
        await session.EditAsync(user.MessageId, "better question");
        Assert.Equal(["better question", "after edit"], session.Conversation.Messages.Select(m => m.GetText()));

        transport.Reply("regenerated");
        await session.RegenerateAsync(session.Conversation.Messages[1].MessageId);
        Assert.Equal(["better question", "regenerated"], session.Conversation.Messages.Select(m => m.GetText()));

        // This turn throws before it yields anything, as a network failure would. RegenerateAsync
        // still completes, and the reply ends as Failed.
        transport.Turns.Enqueue((_, _) => throw new HttpRequestException("offline"));
        await session.RegenerateAsync(session.Conversation.Messages[1].MessageId);
        Assert.Equal(BitAiMessageStatus.Failed, session.Conversation.Messages[1].Status);

        transport.Reply("retried");
        // RetryAsync takes no message id; here it re-runs the failed reply.
        await session.RetryAsync();
        Assert.Equal(["better question", "retried"], session.Conversation.Messages.Select(m => m.GetText()));
        Assert.Equal(BitAiMessageStatus.Complete, session.Conversation.Messages[1].Status);
        // Five requests were made: the first submit, the edit, the successful regenerate, the
        // failed regenerate and the retry.
        Assert.Equal(5, transport.Requests.Count);
    }

    [Theory]
    [InlineData(BitAiApprovalDecision.Approved, true)]
    [InlineData(BitAiApprovalDecision.Rejected, false)]
    public async Task A_tool_call_waits_for_the_users_approval(BitAiApprovalDecision decision, bool succeeds)
    {
        var transport = new ScriptedTransport();
        // The tool turn is given the transport itself so that it can read the decision from the
        // transport's Approvals channel.
        transport.Turns.Enqueue((_, ct) => ToolTurn(transport, ct));
        await using var session = Session(transport);

        // The submit stays pending while the script waits for a decision. The loop polls until the
        // reply's first tool call part reports AwaitingApproval.
        var submit = session.SubmitAsync("save a note", null);
        BitAiToolCallPart? call = null;
        while ((call = session.Conversation.Messages.ElementAtOrDefault(1)?.PartsOf<BitAiToolCallPart>().FirstOrDefault()) is not { Status: BitAiToolCallStatus.AwaitingApproval }) await Task.Delay(5);

        Assert.True(session.IsGenerating);
        // An unknown tool call id is refused with false, and the real call stays pending for the
        // next line.
        Assert.False(session.Approve("unknown", decision));
        Assert.True(session.Approve(call.ToolCallId, decision));
        await submit;

        // A rejection still produces a result, but one whose IsSuccess is false.
        Assert.Equal(succeeds, call.Result!.IsSuccess);
        Assert.Equal(decision, call.Approval);
        Assert.EndsWith(succeeds ? "Saved." : "Not saved.", session.Conversation.Messages[1].GetText());

        static async IAsyncEnumerable<string> ToolTurn(ScriptedTransport transport, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            yield return """{"type":"message.started","role":"assistant"}""";
            yield return """{"type":"tool_call.started","toolCallId":"c1","toolName":"SaveNote","arguments":{"title":"x"}}""";
            yield return """{"type":"tool_call.completed","toolCallId":"c1","arguments":{"title":"x"}}""";
            yield return """{"type":"tool_call.approval_requested","toolCallId":"c1"}""";
            // The stream blocks here until an answer is read from Approvals or the token is
            // cancelled, which is why IsGenerating is still true above.
            var answer = await transport.Approvals.Reader.ReadAsync(ct);
            var ok = answer.Decision is BitAiApprovalDecision.Approved;
            yield return ok
                ? """{"type":"tool_call.result","toolCallId":"c1","outcome":{"isSuccess":true,"text":"done"}}"""
                : """{"type":"tool_call.result","toolCallId":"c1","outcome":{"isSuccess":false}}""";
            yield return """{"type":"part.started","partId":"t2","kind":"text"}""";
            // This line is serialized rather than written as a raw literal because its delta text
            // depends on the decision.
            yield return JsonSerializer.Serialize(new { type = "text.delta", partId = "t2", delta = ok ? "Saved." : "Not saved." });
            yield return """{"type":"message.completed"}""";
        }
    }
}
