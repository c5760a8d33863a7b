using Microsoft.Extensions.DependencyInjection;

namespace Bit.BlazorUI.AI.Tests;

public class ChatComponentTests : BunitContext
{
    private readonly ScriptedTransport _transport = new();

    public ChatComponentTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton(_transport);
        Services.AddBitBlazorUIAIServices(ai => ai.UseTransport<ScriptedTransport>());
    }

    [Fact]
    public void A_prompt_typed_in_the_chat_streams_back_as_markdown()
    {
        _transport.Reply("Here:\n\n```csharp\nvar x = 1;\n```\n\n| A | B |\n|---|---|\n| 1 | 2 |\n\n- one\n- two\n");
        var chat = Render<BitAiChat>();

        var send = chat.Find(".bit-aipri-snd");
        Assert.True(send.HasAttribute("disabled") || send.GetAttribute("aria-disabled") == "true");

        chat.Find("textarea").Input("Show me");
        chat.Find(".bit-aipri-snd").Click();

        chat.WaitForAssertion(() =>
        {
            Assert.Contains("Show me", chat.Find(".bit-aicms-usr").TextContent);
            Assert.Equal("var", chat.Find(".bit-aicbv .bit-aicbv-kwd").TextContent);
            Assert.Equal(2, chat.FindAll("table td").Count);
            Assert.Equal(2, chat.FindAll(".bit-aimdv ul li").Count);
        });
        Assert.Single(_transport.Requests);
    }
}
