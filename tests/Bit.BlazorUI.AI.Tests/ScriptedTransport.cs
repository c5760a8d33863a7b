using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Bit.BlazorUI.AI.Tests;

/// <summary>
/// A transport that streams the wire events (JSON) a test scripts for each turn, and hands approvals
/// back to the running stream, the way a model server behind the hub does.
/// </summary>
public sealed class ScriptedTransport : IBitAiTransport, IBitAiApprovalTransport
{
    public Queue<Func<BitAiRequest, CancellationToken, IAsyncEnumerable<string>>> Turns { get; } = new();
    public List<BitAiRequest> Requests { get; } = [];
    public Channel<BitAiApprovalResponse> Approvals { get; } = Channel.CreateUnbounded<BitAiApprovalResponse>();

    /// <summary>A turn that answers with the given markdown, in pieces.</summary>
    public ScriptedTransport Reply(string markdown)
    {
        Turns.Enqueue((_, _) => Events(Text(markdown)));
        return this;
    }

    public async IAsyncEnumerable<BitAiEvent> StreamAsync(BitAiRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Requests.Add(request);
        var turn = Turns.Count > 0 ? Turns.Dequeue() : (_, _) => Events(Text("(no script)"));
        await foreach (var json in turn(request, cancellationToken).WithCancellation(cancellationToken))
        {
            yield return BitAiWireSerializer.Deserialize(json);
        }
    }

    public ValueTask SendApprovalAsync(BitAiApprovalResponse response, CancellationToken cancellationToken = default)
        => Approvals.Writer.WriteAsync(response, cancellationToken);

    public static string[] Text(string markdown) =>
    [
        """{"type":"message.started","role":"assistant"}""",
        """{"type":"part.started","partId":"t1","kind":"text"}""",
        .. markdown.Chunk(7).Select(c => JsonSerializer.Serialize(new { type = "text.delta", partId = "t1", delta = new string(c) })),
        """{"type":"part.completed","partId":"t1"}""",
        """{"type":"message.completed","finishReason":"stop"}""",
    ];

    public static async IAsyncEnumerable<string> Events(IEnumerable<string> events)
    {
        foreach (var e in events)
        {
            await Task.Yield();
            yield return e;
        }
    }
}
