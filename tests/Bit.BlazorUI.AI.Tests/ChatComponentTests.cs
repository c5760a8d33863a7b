/*
 * Renders BitAiChat under bUnit against a ScriptedTransport and checks what a user sees. Streamed
 * markdown becomes highlighted code, a table and a list. Every kind of wire event shows inside the
 * assistant message. A slash command either fills the textarea or runs a handler. The copy button
 * sends the reply's markdown through JS interop. Each test keeps its own reference to the
 * transport it registers, queues turns on it before rendering, and reads its Requests afterwards.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BlazorUI.AI.Tests;

public class ChatComponentTests : BunitContext
{
    private readonly ScriptedTransport _transport = new();

    public ChatComponentTests()
    {
        // Loose mode lets unplanned JS calls return defaults instead of failing the render, and it
        // still records each invocation, which the copy test reads.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton(_transport);
        Services.AddBitBlazorUIAIServices(ai => ai.UseTransport<ScriptedTransport>());
    }

    [Fact]
    public void A_prompt_typed_in_the_chat_streams_back_as_markdown()
    {
        // The reply holds a fenced csharp block, a two-column table with one body row, and a
        // two-item bullet list, and the transport streams it in seven-character chunks.
        _transport.Reply("Here:\n\n```csharp\nvar x = 1;\n```\n\n| A | B |\n|---|---|\n| 1 | 2 |\n\n- one\n- two\n");
        var chat = Render<BitAiChat>();

        var send = chat.Find(".bit-aipri-snd");
        // With an empty prompt the send button must be disabled, either natively or through
        // aria-disabled.
        Assert.True(send.HasAttribute("disabled") || send.GetAttribute("aria-disabled") == "true");

        chat.Find("textarea").Input("Show me");
        chat.Find(".bit-aipri-snd").Click();

        // The reply arrives asynchronously, so the whole block is retried until every assertion
        // passes or bUnit times out.
        chat.WaitForAssertion(() =>
        {
            Assert.Contains("Show me", chat.Find(".bit-aicms-usr").TextContent);
            Assert.Equal("var", chat.Find(".bit-aicbv .bit-aicbv-kwd").TextContent);
            // Only the single body row's two cells count, so the header row's cells are not td
            // elements.
            Assert.Equal(2, chat.FindAll("table td").Count);
            Assert.Equal(2, chat.FindAll(".bit-aimdv ul li").Count);
        });
        // One send results in exactly one transport request.
        Assert.Single(_transport.Requests);
    }

    [Fact]
    public void Every_kind_of_part_renders_under_the_chats_options()
    {
        // A single turn, scripted event by event: two artifacts, a structured value, an agent run
        // with one step, an image, a citation, text with math, a footnote, a quote and raw HTML, a
        // non-terminal error, usage, and completion.
        _transport.Turns.Enqueue((_, _) => ScriptedTransport.Events([
            """{"type":"message.started","role":"assistant"}""",
            """{"type":"artifact.created","artifactId":"a1","kind":"code","title":"Sample","language":"js","content":"const a = 1;"}""",
            """{"type":"artifact.completed","artifactId":"a1"}""",
            """{"type":"artifact.created","artifactId":"a2","kind":"table","title":"T","content":"[{\"a\":1,\"b\":2}]"}""",
            """{"type":"artifact.completed","artifactId":"a2"}""",
            """{"type":"structured","partId":"s1","schemaName":"x","value":{"rows":[{"a":1}],"n":2}}""",
            """{"type":"agent.run.started","runId":"r1","agentName":"Agent","goal":"Do it"}""",
            """{"type":"agent.step.started","runId":"r1","stepId":"s1","title":"Step one"}""",
            """{"type":"agent.step.completed","runId":"r1","stepId":"s1"}""",
            """{"type":"agent.run.completed","runId":"r1"}""",
            """{"type":"image","partId":"i1","url":"https://example.invalid/x.png","alt":"pic"}""",
            """{"type":"citation","citation":{"citationId":"c1","number":1,"source":{"sourceId":"s","title":"Src","url":"https://example.invalid/"}}}""",
            """{"type":"text.delta","partId":"t","delta":"See [1] and $x^2$ and a footnote[^1].\n\n[^1]: note\n\n> quote\n\n---\n\n~~gone~~ <b>x</b>"}""",
            """{"type":"error","error":{"message":"boom","isRetryable":true},"isTerminal":false}""",
            """{"type":"usage.updated","usage":{"inputTokens":3,"outputTokens":5}}""",
            """{"type":"message.completed","finishReason":"stop"}""",
        ]));
        // ShowUsage makes usage visible, and the reply's 3 input and 5 output tokens show up as "8
        // tokens".
        var chat = Render<BitAiChat>(p => p.Add(c => c.UiOptions, new BitAiUiOptions { ShowUsage = true }));

        chat.Find("textarea").Input("go");
        chat.Find(".bit-aipri-snd").Click();

        // The non-terminal error comes near the end of the script, so waiting for "boom" waits out
        // most of the turn.
        chat.WaitForAssertion(() => Assert.Contains("boom", chat.Find(".bit-aicms-ast").TextContent));
        var reply = chat.Find(".bit-aicms-ast").TextContent;
        foreach (var shown in new[] { "Step one", "Sample", "const a = 1", "quote", "Src", "8 tokens" }) Assert.Contains(shown, reply);
        // The options object must not leak its own type name into the markup.
        Assert.DoesNotContain("CascadedOptions", chat.Markup);
    }

    [Fact]
    public void A_slash_command_inserts_its_template_or_runs_its_handler()
    {
        var cleared = false;
        // One command carries only a template and the other only a handler.
        BitAiSlashCommand[] commands =
        [
            new() { Name = "summarize", Template = "Summarize " },
            new() { Name = "clear", Handler = () => { cleared = true; return Task.CompletedTask; } },
        ];
        var chat = Render<BitAiChat>(p => p.Add(c => c.Commands, commands));

        chat.Find("textarea").Input("/sum");
        // Typing "/sum" filters the options so that the first one shown is /summarize.
        Assert.Equal("/summarize", chat.Find("[role=option]").TextContent.Trim());
        // Enter accepts the command, and a template command replaces the textarea's value with its
        // template.
        chat.Find("textarea").KeyDown("Enter");
        Assert.Equal("Summarize ", chat.Find("textarea").GetAttribute("value"));

        chat.Find("textarea").Input("/cle");
        chat.Find("textarea").KeyDown("Enter");
        // A handler command runs its handler and sends nothing to the transport.
        Assert.True(cleared);
        Assert.Empty(_transport.Requests);
    }

    [Fact]
    public void Copy_puts_the_replys_markdown_on_the_clipboard()
    {
        _transport.Reply("Use **this**:\n\n- one\n");
        var chat = Render<BitAiChat>();
        chat.Find("textarea").Input("Tell me");
        chat.Find(".bit-aipri-snd").Click();
        // The test waits for the Regenerate button so that the assistant message has its action
        // buttons before Copy is clicked.
        chat.WaitForAssertion(() => Assert.NotEmpty(chat.FindAll(".bit-aicms-ast button[aria-label=Regenerate]")));

        chat.Find(".bit-aicms-ast button[aria-label=Copy]").Click();

        // The copy goes through the BitBlazorUI.AiCopyButton.copy interop function, and its first
        // argument is the raw markdown, not the rendered text.
        chat.WaitForAssertion(() =>
            Assert.Equal("Use **this**:\n\n- one\n", Assert.Single(JSInterop.Invocations["BitBlazorUI.AiCopyButton.copy"]).Arguments[0]));
    }
}
