/*
 * Drives the AI chat hub of the test server over SignalR. Events from StreamBitAiEvents are read
 * as JSON elements, and tool approvals are answered with SendBitAiApproval on the same connection.
 * One test checks that a large attachment reaches the model whole. The other checks that an
 * always-approved tool is asked about only once in a conversation.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace Bit.Fabric.Server.Tests;

public class AiChatHubTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A_file_attached_to_the_prompt_reaches_the_model_whole()
    {
        await using var connection = await Connect();

        // One million zero bytes, large enough to show that no part of the file is cut off on its
        // way to the model.
        var file = new { attachmentId = "a1", name = "notes.bin", data = new byte[1_000_000] };
        var request = JsonSerializer.SerializeToElement(new { messages = new[] { new { role = "user", parts = new[] { new { text = "read it" } }, attachments = new[] { file } } } });
        var text = new StringBuilder();
        await foreach (var item in connection.StreamAsync<JsonElement>("StreamBitAiEvents", request))
        {
            if (item.GetProperty("type").GetString() == "text.delta") text.Append(item.GetProperty("delta").GetString());
            // Reading stops at the first approval request; the text received by then must already
            // name the file with its full size.
            if (item.GetProperty("type").GetString() == "tool_call.approval_requested") break;
        }

        Assert.Contains("notes.bin (1000000 bytes)", text.ToString());
    }

    [Fact]
    public async Task A_tool_always_allowed_is_not_asked_for_again_in_the_conversation()
    {
        await using var connection = await Connect();
        var request = JsonSerializer.SerializeToElement(new { conversationId = "c1", messages = new[] { new { role = "user", parts = new[] { new { text = "note it" } } } } });

        var asked = 0;
        var saved = 0;
        // Both turns send the same request with the same conversationId, so the approval given in
        // the first turn applies to the second.
        for (var turn = 0; turn < 2; turn++)
        {
            await foreach (var item in connection.StreamAsync<JsonElement>("StreamBitAiEvents", request))
            {
                var type = item.GetProperty("type").GetString();
                if (type == "tool_call.approval_requested")
                {
                    asked++;
                    var toolCallId = item.GetProperty("toolCallId").GetString();
                    // ApprovedAlways is sent while the stream is still open, which lets the
                    // pending tool call go on.
                    await connection.InvokeAsync<bool>("SendBitAiApproval", JsonSerializer.SerializeToElement(new { toolCallId, toolName = "SaveNote", decision = "ApprovedAlways", conversationId = "c1" }));
                }
                if (type == "tool_call.result" && item.GetProperty("outcome").GetProperty("isSuccess").GetBoolean()) saved++;
            }
        }

        // There is one question in the first turn and none in the second, with a successful save
        // in each.
        Assert.Equal((1, 2), (asked, saved));
    }

    private async Task<HubConnection> Connect()
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(server.Server.BaseAddress, "api/v1/app-hub"), options =>
            {
                // Long polling keeps every exchange an ordinary HTTP request, which the test
                // server's in-memory handler can carry.
                options.Transports = HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => server.Server.CreateHandler();
            })
            .Build();
        await connection.StartAsync();
        return connection;
    }
}
