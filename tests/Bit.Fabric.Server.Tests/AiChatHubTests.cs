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
        await using var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(server.Server.BaseAddress, "api/v1/app-hub"), options =>
            {
                options.Transports = HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => server.Server.CreateHandler();
            })
            .Build();
        await connection.StartAsync();

        var file = new { attachmentId = "a1", name = "notes.bin", data = new byte[1_000_000] };
        var request = JsonSerializer.SerializeToElement(new { messages = new[] { new { role = "user", parts = new[] { new { text = "read it" } }, attachments = new[] { file } } } });
        var text = new StringBuilder();
        await foreach (var item in connection.StreamAsync<JsonElement>("StreamBitAiEvents", request))
        {
            if (item.GetProperty("type").GetString() == "text.delta") text.Append(item.GetProperty("delta").GetString());
            if (item.GetProperty("type").GetString() == "tool_call.approval_requested") break;
        }

        Assert.Contains("notes.bin (1000000 bytes)", text.ToString());
    }
}
