using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.BlazorUI;

/// <summary>
/// Renders one message of an AI chat conversation: a user message with its attachments, an assistant message
/// with its reply assembled from its parts, or a system note. While an assistant reply streams it shows its parts and
/// the current status, and any error that ended it with a retry. A user message can be edited and saved through the
/// session. A finished assistant reply offers its message actions and the follow-up prompts it proposes.
/// </summary>
public partial class BitAiChatMessage
{
    // The message's text being edited while true; the draft the edit is saved with.
    private bool _editing;
    private string _draft = string.Empty;

    // The last status seen for each of the reply's tool calls, by reference, so a repeated report of the same status
    // does not redraw the message.
    private readonly ConcurrentDictionary<BitAiToolCallPart, BitAiToolCallStatus> _toolCallStatuses = new(ReferenceEqualityComparer.Instance);

    // Whether a busy reply has nothing to draw yet; while it holds and no status is showing, the thinking indicator
    // draws instead of nothing at all.
    private bool _awaitingContent;

    // Whether this is the latest message of the conversation; only the latest reply can regenerate and offer follow-ups.
    [Parameter]
    public bool Latest { get; set; } = true;

    // The session this message belongs to; edits, retries, actions and follow-ups act through it.
    [Parameter]
    public BitAiChatSession? Session { get; set; }

    // The conversation the message belongs to, passed on to the message's parts.
    [Parameter]
    public BitAiConversation? Conversation { get; set; }

    // The message; null only until the first parameters set.
    [Parameter]
    [EditorRequired]
    [ResetClassBuilder]
    public BitAiMessage Message { get; set; } = default!;

    // When false, no entrance animation.
    [Parameter]
    [ResetClassBuilder]
    public bool Animate { get; set; } = true;

    // Draws after an assistant message's parts, its error and its source list; a user or system message draws
    // nothing here.
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    [ResetStyleBuilder]
    public BitAiChatMessageClassStyles? Styles { get; set; }

    [Parameter]
    [ResetClassBuilder]
    public BitAiChatMessageClassStyles? Classes { get; set; }

    // Extra actions drawn with the message's actions: after the edit button of a user message, and with the
    // message actions of an assistant message.
    [Parameter]
    public RenderFragment<BitAiMessage>? MessageActionsTemplate { get; set; }

    // Raised when a citation link in the message's parts is clicked.
    [Parameter]
    public EventCallback<BitAiCitation> OnCitationClick { get; set; }

    // Records an assistant message's feedback; when unset, feedback is not reported.
    [Parameter]
    public EventCallback<BitAiMessageFeedback> OnFeedback { get; set; }

    // The follow-up prompts an assistant message proposes; when unset and a session is set, one submits like a prompt
    // when the session is idle.
    [Parameter]
    public EventCallback<string> OnFollowUp { get; set; }

    // Raised when a source in the message's source list is clicked.
    [Parameter]
    public EventCallback<BitAiCitationSource> OnSourceClick { get; set; }

    protected override string RootElementClass => "bit-aicms";

    [CascadingParameter(Name = "BitParams.BitAiChatMessage")]
    public BitAiChatMessageParams CascadingParameters { get; set; } = default!;

    protected override void RegisterCssClasses()
    {
        // A message not yet set gets no role class; a role that is neither user nor system is
        // drawn as the assistant.
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => Message is null
                                    ? string.Empty
                                    : Message.Role.IsUser
                                        ? "bit-aicms-usr"
                                        : Message.Role.IsSystem
                                            ? "bit-aicms-sys"
                                            : "bit-aicms-ast")
                    .Register(() => Animate ? "bit-aicms-ent" : string.Empty);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    protected override void OnParametersSet()
    {
        // Cascaded parameters are applied before the role and session are read below.
        CascadingParameters?.UpdateParameters(this);

        base.OnParametersSet();

        // Only a user message and the latest assistant reply follow the session's state.
        var session = Message.Role.IsUser || (Message.Role.IsAssistant && Latest) ? Session : null;

        // The session is tracked apart from the message, so a message that stops being the latest
        // reply drops its session subscription while keeping the message one.
        if (_subscribedSession != session)
        {
            UnsubscribeSession();
            _subscribedSession = session;

            if (_subscribedSession is not null)
            {
                _subscribedSession.StateChanged += OnSessionStateChanged;
            }
        }

        // The same message instance keeps its subscriptions and its known tool call statuses; only
        // a swapped message starts them over.
        if (_subscribed == Message) return;

        Unsubscribe();
        // The known statuses belong to the old message's parts; kept, they would suppress the
        // first reports of the new one.
        _toolCallStatuses.Clear();
        _subscribed = Message;
        _subscribed.Changed += OnMessageChanged;
        _subscribed.PartChanged += OnPartChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (_focusEditButton)
        {
            // The flag is cleared before the await, so a render that lands while focusing does not
            // focus again.
            _focusEditButton = false;
            await FocusEditButtonAsync();
        }
    }

    // The follow-ups drawn: the reply's, when proposed, for the latest reply only, once it is done and the session
    // is not generating, and only when there is a way to send them.
    private IReadOnlyList<string>? _FollowUps => Latest
                                                 && Message.Role.IsAssistant
                                                 && !Message.IsBusy
                                                 && Session?.IsGenerating != true
                                                 && (OnFollowUp.HasDelegate || Session is not null)
                                                 ? Message.FollowUps is { Count: > 0 } followUps ? followUps : null
                                                 : null;

    // Whether the message's citations draw as the default source list: enabled by the options and not already drawn as
    // a sources part.
    private bool _ShowSourceList => Options.ShowSourceList
                                    && Message.Citations.Count > 0
                                    && !Message.Parts.Any(p => p is BitAiSourcesPart);

    // The subscribed message, so a message swapped at the same position is unsubscribed from and subscribed to.
    private BitAiMessage? _subscribed;

    // The subscribed session, whose generating state the message's actions follow.
    private BitAiChatSession? _subscribedSession;

    // Whether the reply is awaiting the user's decision on a tool call it requested.
    private bool _awaitingDecision;

    // The session's generating flag as of the last render.
    private bool _generating;

    // Whether the edit button is focused after the next render, once an edit ends.
    private bool _focusEditButton;

    // The component behind the edit button, focused after an edit's end.
    private BitButton? _editButton;

    // The classes of the edit button: its icon classes, with the configured classes over them.
    private BitAiIconClassesCache<BitButtonClassStyles> _editButtonClasses;

    /// <summary>
    /// The cache rebuilds the classes only when the configured edit button classes change.
    /// </summary>
    private BitButtonClassStyles _EditButtonClasses => _editButtonClasses.Get(
        "bit-icon-ai bit-icon-ai--Edit",
        Classes?.EditButton,
        BitAiIconClasses.With);

    // Marks the editor as claiming the escape key while it is enabled.
    private string? _EditorEscapeClaim => Disabled ? null : "claim";

    // The message's live content changed.
    private void OnMessageChanged(BitAiMessage message) => RequestRender();

    // A message part changed: a tool call redraws only when its status moved, and only where a tool call display is
    // configured or the wait for a decision changed; any other part redraws when it ends the wait for content.
    private void OnPartChanged(BitAiMessage message, BitAiMessagePart part)
    {
        if (part is BitAiToolCallPart toolCall)
        {
            var status = toolCall.Status;

            // Statuses are keyed by the part instance, not its content, so two equal tool call
            // parts keep separate entries.
            if (_toolCallStatuses.TryGetValue(toolCall, out var known) && known == status)
            {
                return; // A report of a status already drawn.
            }

            // The status is recorded before deciding whether to redraw, so a status that did not
            // redraw is still not reported again.
            _toolCallStatuses[toolCall] = status;

            // _awaitingDecision is the value from the last render, so a status change that enters
            // or leaves the decision wait redraws even with no tool call display, and the busy
            // state and aria-busy follow it.
            if (Options.ToolCallDisplay is not null || IsAwaitingDecision() != _awaitingDecision)
            {
                RequestRender();
            }
        }
        else if (_awaitingContent && DrawsContent(part))
        {
            RequestRender(); // The indicator stands down once content comes to draw.
        }
    }

    // The session changed state: redraws only when its generating flag moved since the last render.
    private void OnSessionStateChanged() { if (_subscribedSession is { } session && session.IsGenerating != _generating) RequestRender(); }

    // A busy message without a run and with no content drawing yet; a tool call whose display is hidden does not count.
    private bool IsAwaitingContent()
    {
        // A reply with a run draws its run view, so it never counts as waiting for content.
        if (!Message.IsBusy || Message.Run is not null) return false;

        foreach (var part in Message.Parts)
        {
            switch (part)
            {
                // This guarded case has to come before the plain tool call case; swapped, a hidden
                // tool call would end the wait for content and the indicator would vanish with
                // nothing drawn in its place.
                case BitAiToolCallPart call when BitAiToolCallDisplays.Resolve(Options, call) == BitAiToolCallDisplay.Hidden:
                    break;

                case BitAiToolCallPart:
                    return false;

                default:
                    if (DrawsContent(part)) return false;
                    break;
            }
        }

        return true;
    }

    // Whether a part draws content of its own: anything but an empty text part.
    private static bool DrawsContent(BitAiMessagePart part) => part is not BitAiTextPart { IsEmpty: true }
                                                               /// <summary>
                                                               /// Unless the precedence of "not" and "or" is kept as
                                                               /// written, a reasoning or code part stops counting
                                                               /// as content and the thinking indicator stays up
                                                               /// over it.
                                                               /// </summary>
                                                               or (BitAiReasoningPart or BitAiCodePart);

    // Whether a busy reply holds a tool call awaiting the user's decision.
    private bool IsAwaitingDecision()
    {
        if (!Message.IsBusy) return false;

        foreach (var part in Message.Parts)
        {
            if (part is BitAiToolCallPart { Status: BitAiToolCallStatus.AwaitingApproval }) return true;
        }

        return false;
    }

    // Drops the subscription to the message's and the session's live changes.
    private void Unsubscribe()
    {
        if (_subscribed is null) return;

        _subscribed.Changed -= OnMessageChanged;
        _subscribed.PartChanged -= OnPartChanged;
    }

    private void UnsubscribeSession()
    {
        if (_subscribedSession is null) return;

        _subscribedSession.StateChanged -= OnSessionStateChanged;
    }

    // Passes a message action's feedback on to OnFeedback when set.
    private Task OnFeedbackRecorded(BitAiFeedbackKind feedback) => OnFeedback.HasDelegate
        ? OnFeedback.InvokeAsync(new BitAiMessageFeedback(Message, feedback))
        : Task.CompletedTask;

    // A user message shows its text for editing, when the session is not generating.
    private void StartEdit()
    {
        // An edit does not start while a reply is generating, matching the disabled edit button.
        if (Disabled || Session?.IsGenerating is true) return;

        _draft = Message.GetText();
        _editing = true;
    }

    // Ends the edit without changing anything, returning focus to the edit button.
    private void CancelEdit()
    {
        _editing = false;
        _focusEditButton = true;
    }

    // The escape key, with no modifier, ends the edit without changing anything.
    private void HandleOnEditorKeyDown(KeyboardEventArgs e)
    {
        if (e.Key != "Escape") return;
        // Escape with any modifier is left to other handlers.
        if (e.AltKey || e.CtrlKey || e.MetaKey || e.ShiftKey) return;
        // While disabled the editor does not claim escape, so it is not consumed here either.
        if (Disabled) return;

        CancelEdit();
    }

    private async Task SaveEditAsync()
    {
        // A null draft counts as empty; surrounding whitespace is not saved.
        var text = _draft?.Trim() ?? string.Empty;

        // Checked again here because the session may have started generating after the button last
        // rendered.
        if (Disabled || Session is not { } session || session.IsGenerating) return;
        // A message left with no text and no attachments is not saved; the save button is disabled
        // by the same rule.
        if (text.Length == 0 && Message.Attachments.Count == 0) return;

        // The editor closes before the session's edit is awaited, so it does not stay open over a
        // message being regenerated.
        _editing = false;
        _focusEditButton = true;
        await session.EditAsync(Message.MessageId, text);
    }

    // Focuses the edit button after an edit's end, unless the message is being disposed.
    private async Task FocusEditButtonAsync()
    {
        if (_editButton is null || IsDisposing) return;

        try
        {
            // Each of these failures only leaves focus where it was; the edit has already ended.
            await _editButton.FocusAsync();
        }
        catch (JSDisconnectedException)
        {
            // The circuit went away between the edit's end and the focus.
        }
        catch (OperationCanceledException)
        {
            // The component interop was disposed.
        }
        catch (JSException)
        {
            // The element could not be focused.
        }
    }

    private async Task SendFollowUpAsync(string followUp)
    {
        // A follow-up is not sent while generating; OnFollowUp takes priority over the session,
        // which submits only when idle.
        if (Disabled || Session?.IsGenerating is true) return;

        if (OnFollowUp.HasDelegate)
        {
            await OnFollowUp.InvokeAsync(followUp);
        }
        else if (Session is not null)
        {
            // Only reached when no handler is set, which _FollowUps already requires a session
            // for.
            await Session.SubmitIfIdleAsync(followUp);
        }
    }

    // Re-runs a reply that ended with an error, through the session.
    private async Task RetryAsync()
    {
        if (Disabled) return;

        // Without a session the retry does nothing.
        if (Session is not null)
        {
            await Session.RetryAsync();
        }
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Runs once; later calls, or calls not from disposing, leave the subscriptions alone.
        if (IsDisposed || !disposing) return;

        Unsubscribe();
        UnsubscribeSession();
        // Cleared so a later parameters set would see no subscription left to drop.
        _subscribed = null;
        _subscribedSession = null;

        await base.DisposeAsync(disposing);
    }
}
