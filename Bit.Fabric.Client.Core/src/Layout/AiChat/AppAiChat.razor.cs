using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Components.Layout.AiChat;

/// <summary>
/// The app's AI chat: a <see cref="BitAiChat"/> over the server's hub (<see cref="AppHubConnection"/>),
/// shown in <see cref="AppAiChatPanel"/>. A prompt is sent only once the user is signed in; the
/// conversation is kept in the browser's storage after each reply and comes back on the next visit.
/// </summary>
public partial class AppAiChat : AppComponentBase, IAppAiChat
{
    private const string StorageKey = "ai-chat-conversation";

    [AutoInject] private AppHubConnection hubConnection = default!;
    [AutoInject] private IStorageService storageService = default!;

    /// <summary>A prompt to send once the chat is shown (set when the panel is opened to ask something).</summary>
    [Parameter] public string? InitialPrompt { get; set; }

    /// <summary>Raised when the chat starts or stops waiting for the user.</summary>
    [Parameter] public EventCallback<AppAiChatStatus> OnStatusChanged { get; set; }

    /// <summary>Makes sure the user is signed in (title, message); false when they declined.</summary>
    [Parameter] public Func<string, string, Task<bool>>? EnsureSignedIn { get; set; }

    private BitAiChat? chat;
    private BitAiConversation conversation = new();
    private BitAiServices? services;
    private string? sentInitialPrompt;
    private bool needsAnswer;
    private BitAiChatSession? observed;

    private IReadOnlyList<BitAiSlashCommand> commands = [];

    protected override Task OnInitAsync()
    {
        services = new() { Transport = new BitAiSignalRTransport(hubConnection.Connection) };
        commands =
        [
            new() { Name = "clear", Description = Localizer[nameof(AppStrings.Clear)], Handler = Clear },
            new() { Name = "explain", Description = "Explain…", Template = "Explain " },
            new() { Name = "summarize", Description = "Summarize…", Template = "Summarize " },
        ];
        return base.OnInitAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (firstRender && await storageService.GetItem(StorageKey) is { Length: > 0 } saved && conversation.Messages.Count == 0)
        {
            try
            {
                conversation = BitAiConversationSerializer.FromJson(saved);
                StateHasChanged();
            }
            catch (System.Text.Json.JsonException)
            {
                await storageService.RemoveItem(StorageKey);
            }
        }

        Observe();

        if (InitialPrompt is { Length: > 0 } prompt && prompt != sentInitialPrompt)
        {
            sentInitialPrompt = prompt;
            await SendPrompt(prompt);
        }
    }

    public async Task Clear()
    {
        if (chat is not null)
        {
            chat.ActiveSession.Stop();
        }
        conversation = new();
        await storageService.RemoveItem(StorageKey);
        await InvokeAsync(StateHasChanged);
    }

    public Task OnPanelClosed() => ReportStatus();

    public async Task SendPrompt(string prompt)
    {
        if (chat is null || await SignedIn() is false) return;

        await chat.ActiveSession.SubmitAsync(prompt, null);
    }

    private async Task HandleOnSubmit(BitAiPromptSubmission submission)
    {
        if (chat is null || await SignedIn() is false)
        {
            submission.Reject();
            return;
        }

        if (await chat.ActiveSession.SubmitAsync(submission.Text, submission.Attachments) is null)
        {
            submission.Reject();
        }
    }

    private Task<bool> SignedIn()
        => EnsureSignedIn?.Invoke(Localizer[nameof(AppStrings.AiChatPanelTitle)], Localizer[nameof(AppStrings.AppHomeSignInFromYourAI)]) ?? Task.FromResult(true);

    // Follows the session the chat runs, to tell the panel when a tool call waits for approval.
    private void Observe()
    {
        var session = chat?.ActiveSession;
        if (session is null || ReferenceEquals(session, observed)) return;

        if (observed is not null)
        {
            observed.StateChanged -= HandleSessionStateChanged;
            observed.TurnCompleted -= HandleTurnCompleted;
        }
        observed = session;
        observed.StateChanged += HandleSessionStateChanged;
        observed.TurnCompleted += HandleTurnCompleted;
    }

    private void HandleTurnCompleted(BitAiMessage reply)
    {
        // A reply that ends after the chat was cleared belongs to a conversation no longer shown: not kept.
        var conversation = observed?.Conversation;
        if (conversation is null || ReferenceEquals(conversation, this.conversation) is false) return;

        var json = BitAiConversationSerializer.ToJson(BitAiConversationSerializer.ToSnapshot(conversation));
        _ = InvokeAsync(async () => await storageService.SetItem(StorageKey, json));
    }

    private void HandleSessionStateChanged()
    {
        var waiting = observed?.Conversation.LastMessage?.PartsOf<BitAiToolCallPart>().Any(p => p.Status == BitAiToolCallStatus.AwaitingApproval) is true;
        if (waiting == needsAnswer) return;

        needsAnswer = waiting;
        _ = InvokeAsync(ReportStatus);
    }

    private Task ReportStatus() => OnStatusChanged.InvokeAsync(new AppAiChatStatus(false, needsAnswer));

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        if (observed is not null)
        {
            observed.StateChanged -= HandleSessionStateChanged;
            observed.TurnCompleted -= HandleTurnCompleted;
        }

        await base.DisposeAsync(disposing);
    }
}
