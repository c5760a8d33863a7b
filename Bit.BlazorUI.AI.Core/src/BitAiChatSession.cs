using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Bit.BlazorUI;

/// <summary>
/// The engine of a chat: submits the conversation to a transport, applies the streamed events through a
/// <see cref="BitAiConversationStreamProcessor"/>, runs the tools the model calls (asking for approval where the
/// policy says so) and loops until the model stops calling tools. One turn runs at a time.
/// </summary>
public sealed class BitAiChatSession : IAsyncDisposable
{
    private readonly IBitAiTransport _transport;
    private readonly IBitAiToolApprovalPolicy? _approvalPolicy;
    private readonly IServiceProvider? _services;
    private readonly BitAiConversationStreamProcessor _processor;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BitAiApprovalDecision>> _approvals = new();
    private readonly object _gate = new();
    private CancellationTokenSource? _turnCancellation;
    private Task _turn = Task.CompletedTask;
    private bool _disposed;

    public BitAiChatSession(IBitAiTransport transport, BitAiConversation? conversation, BitAiChatSessionOptions options)
        : this(transport, conversation, options, null, null, null, null, null)
    {
    }

    public BitAiChatSession(IBitAiTransport transport, BitAiConversation? conversation, BitAiChatSessionOptions options,
        IBitAiToolRegistry? tools, IBitAiToolApprovalPolicy? approvalPolicy, IServiceProvider? services,
        TimeProvider? timeProvider, BitAiConversationStreamProcessor? processor)
    {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
        Conversation = conversation ?? new BitAiConversation();
        Options = options ?? new BitAiChatSessionOptions();
        Tools = tools;
        _approvalPolicy = approvalPolicy;
        _services = services;
        _processor = processor ?? new BitAiConversationStreamProcessor(Conversation, timeProvider) { ToolResultHoldTime = Options.ToolResultHoldTime };
        _processor.EventApplied += _ => StateChanged?.Invoke();
    }

    public BitAiConversation Conversation { get; }

    public BitAiChatSessionOptions Options { get; }

    public IBitAiToolRegistry? Tools { get; }

    public bool IsGenerating { get; private set; }

    /// <summary>Raised whenever the conversation or the generating state changes.</summary>
    public event Action? StateChanged;

    /// <summary>Raised with the reply when a turn ends.</summary>
    public event Action<BitAiMessage>? TurnCompleted;

    /// <summary>
    /// Adds a user message and generates the reply. Returns the user message, or null when the submission
    /// is refused (empty text with no attachments, or a turn running and the options do not interrupt it).
    /// </summary>
    public async Task<BitAiMessage?> SubmitAsync(string? text, IReadOnlyList<BitAiAttachment>? attachments, CancellationToken cancellationToken = default)
    {
        if (_disposed || (string.IsNullOrWhiteSpace(text) && attachments is not { Count: > 0 }))
        {
            return null;
        }
        if (IsGenerating)
        {
            if (Options.InterruptOnSubmit is false)
            {
                return null;
            }
            await StopAndWaitAsync();
        }

        var message = new BitAiMessage(BitAiRole.User);
        if (string.IsNullOrWhiteSpace(text) is false)
        {
            message.AddPart(new BitAiTextPart(text));
        }
        foreach (var attachment in attachments ?? [])
        {
            message.AddAttachment(attachment);
        }
        Conversation.AddMessage(message);
        if (Options.AutoTitle && Conversation.Title is null && string.IsNullOrWhiteSpace(text) is false)
        {
            Conversation.SetTitle(text.Length > 60 ? text[..60].TrimEnd() + "…" : text.Trim());
        }

        await RunTurnAsync(null, cancellationToken);
        return message;
    }

    public Task<BitAiMessage?> SubmitAsync(string? text, IReadOnlyList<BitAiAttachment>? attachments)
        => SubmitAsync(text, attachments, default);

    /// <summary>Submits only when no turn is running; returns null otherwise.</summary>
    public Task<BitAiMessage?> SubmitIfIdleAsync(string text)
        => IsGenerating ? Task.FromResult<BitAiMessage?>(null) : SubmitAsync(text, null, default);

    /// <summary>Replaces a user message's text, drops everything after it and generates a new reply.</summary>
    public async Task EditAsync(string messageId, string text)
    {
        if (IsGenerating || Conversation.FindMessage(messageId) is not { } original || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        Conversation.TruncateAfter(messageId, inclusive: true);
        var message = new BitAiMessage(original.Role);
        message.AddPart(new BitAiTextPart(text));
        foreach (var attachment in original.Attachments)
        {
            message.AddAttachment(attachment);
        }
        Conversation.AddMessage(message);
        await RunTurnAsync(null, default);
    }

    /// <summary>Drops an assistant reply (and what follows it) and generates it again.</summary>
    public async Task RegenerateAsync(string messageId)
    {
        if (IsGenerating || Conversation.FindMessage(messageId) is not { } message)
        {
            return;
        }
        Conversation.TruncateAfter(messageId, inclusive: message.Role.IsAssistant);
        await RunTurnAsync(null, default);
    }

    /// <summary>Retries the last turn: a failed or cancelled reply is dropped and generated again.</summary>
    public async Task RetryAsync()
    {
        if (IsGenerating || Conversation.Messages.Count == 0)
        {
            return;
        }
        var last = Conversation.Messages[^1];
        if (last.Role.IsAssistant)
        {
            if (last.Status is not (BitAiMessageStatus.Failed or BitAiMessageStatus.Cancelled))
            {
                return;
            }
            Conversation.RemoveMessage(last.MessageId);
        }
        await RunTurnAsync(null, default);
    }

    /// <summary>
    /// Answers an agent run that waits for input. Returns the answer's message, or null when the run is
    /// unknown, waits for nothing, or the answer could not be sent.
    /// </summary>
    public async Task<BitAiMessage?> RespondToAgentAsync(string runId, string answer)
    {
        if (Conversation.FindRun(runId) is not { Status: BitAiAgentRunStatus.WaitingForInput } run)
        {
            return null;
        }
        run.ResolveInput();
        return await SubmitAsync(answer, null, default);
    }

    /// <summary>
    /// Records a decision on a tool call that waits for approval. Returns false when no call with that id waits.
    /// </summary>
    public bool Approve(string toolCallId, BitAiApprovalDecision decision)
    {
        if (_approvals.TryRemove(toolCallId, out var pending))
        {
            return pending.TrySetResult(decision);
        }

        // A call the server asked approval for: the decision goes back through the transport.
        var part = FindToolCall(toolCallId);
        if (part is not { Status: BitAiToolCallStatus.AwaitingApproval } || _transport is not IBitAiApprovalTransport approvals)
        {
            return false;
        }
        part.SetApproval(decision);
        _ = approvals.SendApprovalAsync(new BitAiApprovalResponse(toolCallId, part.ToolName, decision) { ConversationId = Conversation.ConversationId });
        StateChanged?.Invoke();
        return true;
    }

    /// <summary>Stops the running turn, if any.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _turnCancellation?.Cancel();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        await StopAndWaitAsync();
    }

    private async Task StopAndWaitAsync()
    {
        Stop();
        try
        {
            await _turn;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private Task RunTurnAsync(BitAiMessage? reply, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _turnCancellation?.Dispose();
            _turnCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (Options.Timeout is { } timeout)
            {
                _turnCancellation.CancelAfter(timeout);
            }
            IsGenerating = true;
            _turn = GenerateAsync(reply, _turnCancellation.Token);
        }
        StateChanged?.Invoke();
        return _turn;
    }

    private async Task GenerateAsync(BitAiMessage? reply, CancellationToken cancellationToken)
    {
        var message = _processor.BeginGeneration(reply);
        var status = BitAiMessageStatus.Complete;
        try
        {
            for (var roundtrip = 0; ; roundtrip++)
            {
                // The reply goes to the model only once it holds something (the tool calls of a roundtrip).
                var request = new BitAiRequest([.. Conversation.Messages.Where(m => m != message || m.Parts.Count > 0)])
                {
                    ConversationId = Conversation.ConversationId,
                    Tools = Tools?.Tools.Select(t => t.Definition).ToArray() ?? [],
                    Options = Options.RequestOptions,
                    Services = _services,
                };

                var events = _transport.StreamAsync(request, cancellationToken);
                if (Options.Pacing is { } pacing)
                {
                    events = events.Paced(pacing, cancellationToken);
                }
                await foreach (var evt in events.WithCancellation(cancellationToken))
                {
                    _processor.Apply(evt);
                }

                if (Options.ExecuteTools is false || roundtrip >= Options.MaxToolRoundtrips || await RunToolsAsync(message, cancellationToken) is false)
                {
                    break;
                }
                // The tools' results go back to the model, which continues the same reply.
                _processor.BeginStream();
            }
        }
        catch (OperationCanceledException)
        {
            status = BitAiMessageStatus.Cancelled;
        }
        catch (Exception exception) when (Options.CatchTransportExceptions)
        {
            status = BitAiMessageStatus.Failed;
            message.SetError(new BitAiError(exception.Message) { Kind = BitAiErrorKind.Network, IsRetryable = true, Exception = exception });
        }
        finally
        {
            foreach (var pending in _approvals.Values)
            {
                pending.TrySetCanceled();
            }
            _approvals.Clear();
            _processor.EndGeneration(status);
            IsGenerating = false;
            StateChanged?.Invoke();
        }
        TurnCompleted?.Invoke(message);
    }

    // Runs the calls of the reply that the registry knows and that have no result yet. Returns whether any ran.
    private async Task<bool> RunToolsAsync(BitAiMessage message, CancellationToken cancellationToken)
    {
        var ran = false;
        foreach (var call in message.PartsOf<BitAiToolCallPart>().ToArray())
        {
            if (call.Result is not null || call.Status is not (BitAiToolCallStatus.Pending or BitAiToolCallStatus.AwaitingApproval)
                || Tools?.Find(call.ToolName) is not { } tool)
            {
                continue;
            }

            var invocation = new BitAiToolInvocation(call.ToolCallId, call.ToolName, call.Arguments ?? default)
            {
                ConversationId = Conversation.ConversationId,
                MessageId = message.MessageId,
                Services = _services,
                Progress = new Progress<BitAiToolProgress>(call.SetProgress),
            };

            if (call.Approval is BitAiApprovalDecision.Undecided && _approvalPolicy is not null
                && await _approvalPolicy.RequiresApprovalAsync(tool.Definition, invocation, cancellationToken))
            {
                var decision = new TaskCompletionSource<BitAiApprovalDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
                _approvals[call.ToolCallId] = decision;
                call.SetStatus(BitAiToolCallStatus.AwaitingApproval);
                StateChanged?.Invoke();
                var answer = await decision.Task.WaitAsync(cancellationToken);
                call.SetApproval(answer);
                if (answer is BitAiApprovalDecision.ApprovedAlways && _approvalPolicy is BitAiDefaultToolApprovalPolicy remembering)
                {
                    remembering.RememberAlwaysApproved(call.ToolName);
                }
            }

            ran = true;
            if (call.Status is BitAiToolCallStatus.Rejected)
            {
                call.SetResult(BitAiToolOutcome.Failure(new BitAiError(Options.Strings.ToolRejected(call.ToolName)) { Kind = BitAiErrorKind.Tool }));
                continue;
            }

            call.SetStatus(BitAiToolCallStatus.Running);
            StateChanged?.Invoke();
            try
            {
                call.SetResult(await tool.InvokeAsync(invocation, cancellationToken));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                call.SetResult(BitAiToolOutcome.Failure(new BitAiError(exception.Message) { Kind = BitAiErrorKind.Tool, Exception = exception }));
            }
            StateChanged?.Invoke();
        }
        return ran;
    }

    private BitAiToolCallPart? FindToolCall(string toolCallId)
    {
        for (var i = Conversation.Messages.Count - 1; i >= 0; i--)
        {
            if (Conversation.Messages[i].FindToolCall(toolCallId) is { } part)
            {
                return part;
            }
        }
        return null;
    }
}
