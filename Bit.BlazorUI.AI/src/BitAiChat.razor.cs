/*
 * Hosts an AI chat by binding a message list and a prompt composer to one chat session: the
 * Session parameter if given, otherwise a session it creates and owns, bound to Conversation. Each
 * parameter pass applies cascaded options and services, refreshes the read-aloud player, drops a
 * superseded owned session and subscribes to the active session's StateChanged and TurnCompleted
 * events. State events cause a render only when the attached session or its generating flag
 * differs from what was last rendered, and finished replies are queued to the read-aloud player on
 * the component dispatcher. Disposal unsubscribes, disposes the player and then any owned session.
 */
namespace Bit.BlazorUI;

public partial class BitAiChat : BitAiComponentBase
{
    /// <summary>
    /// Starts true and changes only through HandleOnPinnedChange, which also requests a render.
    /// </summary>
    private bool _pinned = true;
    private BitAiMessageList? _list;
    private BitAiPromptInput? _composer;
    /// <summary>
    /// Session created by this component through CreateSession; only this one is disposed here,
    /// never an externally supplied Session.
    /// </summary>
    private BitAiChatSession? _owned;
    /// <summary>
    /// Session whose event handlers are currently subscribed; comparing it with ActiveSession shows
    /// when the active session has switched.
    /// </summary>
    private BitAiChatSession? _attached;
    /// <summary>
    /// Snapshot of what was last rendered; it is read and written together with _renderedGenerating
    /// under _sessionStateGate so the comparison and update happen as one step.
    /// </summary>
    private BitAiChatSession? _renderedSession;
    private readonly object _sessionStateGate = new();
    private bool _renderedGenerating;
    private BitAiReadAloud? _readAloud;
    private IBitAiTextToSpeech? _textToSpeech;

    [Inject] private IServiceProvider _services { get; set; } = default!;
    [Inject] private IJSRuntime _js { get; set; } = default!;

    [CascadingParameter(Name = "BitParams.BitAiChat")] public BitAiChatParams? CascadingParameters { get; set; }

    [Parameter] public bool AllowReadAloud { get; set; }
    [Parameter] public bool AllowDictation { get; set; }
    [Parameter] public bool AllowAttachments { get; set; } = true;
    [Parameter] public bool HideSystemMessages { get; set; } = true;
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes.
    /// </summary>
    [Parameter] public long MaxAttachmentSize { get; set; } = 10 * 1024 * 1024;
    [Parameter] public bool KeepReadingAloud { get; set; }
    [Parameter] public string? DraftKey { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? EmptyTitle { get; set; }
    [Parameter] public string? EmptyDescription { get; set; }
    [Parameter] public string? ReadAloudLanguage { get; set; }
    [Parameter] public BitAiConversation? Conversation { get; set; }
    [Parameter] public BitAiChatSession? Session { get; set; }
    [Parameter] public BitAiChatSessionOptions? SessionOptions { get; set; }
    [Parameter, ResetClassBuilder] public BitAiChatClassStyles? Classes { get; set; }
    [Parameter, ResetStyleBuilder] public BitAiChatClassStyles? Styles { get; set; }
    [Parameter] public BitAiServices? Services { get; set; }
    [Parameter] public BitAiUiOptions? UiOptions { get; set; }
    [Parameter] public Func<BitAiAttachment, IProgress<double>?, CancellationToken, Task<BitAiAttachment>>? AttachmentUploader { get; set; }
    [Parameter] public Func<Stream, string, CancellationToken, Task<string>>? Transcriber { get; set; }
    [Parameter] public Func<BitAiMessage, CancellationToken, Task<BitAiSpeechAudio?>>? Synthesizer { get; set; }
    [Parameter] public IReadOnlyList<string>? Suggestions { get; set; }
    [Parameter] public IReadOnlyList<BitAiSlashCommand>? Commands { get; set; }
    [Parameter] public IReadOnlyList<BitAiMentionItem>? Mentions { get; set; }
    [Parameter] public EventCallback<string> OnDictationError { get; set; }
    [Parameter] public EventCallback<BitAiAttachmentRejection> OnAttachmentRejected { get; set; }
    [Parameter] public EventCallback<BitAiPromptSubmission> OnSubmit { get; set; }
    [Parameter] public EventCallback<BitAiCitation?> OnCitationClick { get; set; }
    [Parameter] public EventCallback<BitAiCitationSource?> OnSourceClick { get; set; }
    [Parameter] public EventCallback<BitAiMessageFeedback?> OnFeedback { get; set; }
    [Parameter] public RenderFragment? HeaderTemplate { get; set; }
    [Parameter] public RenderFragment? FooterTemplate { get; set; }
    [Parameter] public RenderFragment? EmptyTemplate { get; set; }
    [Parameter] public RenderFragment? ListHeaderTemplate { get; set; }
    [Parameter] public RenderFragment? ListFooterTemplate { get; set; }
    [Parameter] public RenderFragment<BitAiMessage>? MessageTemplate { get; set; }
    [Parameter] public RenderFragment<BitAiMessage>? MessageActionsTemplate { get; set; }
    [Parameter] public RenderFragment? ComposerTemplate { get; set; }
    [Parameter] public RenderFragment? ComposerPrefixTemplate { get; set; }
    [Parameter] public RenderFragment? ComposerSuffixTemplate { get; set; }
    [Parameter] public RenderFragment? ComposerHintTemplate { get; set; }

    /// <summary>The session used by this chat: an external one, or one bound to <see cref="Conversation"/>; otherwise one is created.</summary>
    public BitAiChatSession ActiveSession => Session ?? (_owned ??= CreateSession());

    /// <summary>The conversation used by this chat.</summary>
    public BitAiConversation ActiveConversation => ActiveSession.Conversation;

    /// <summary>The read-aloud state (cascadable as well); <see langword="null"/> when read-aloud is off.</summary>
    public BitAiReadAloud? ReadAloud => _readAloud;

    /// <summary>Moves the cursor into the message box (e.g. after a message is shown).</summary>
    public ValueTask FocusComposerAsync() => _composer?.FocusAsync() ?? ValueTask.CompletedTask;

    protected override string RootElementClass => "bit-aicht";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }
    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);
        base.OnParametersSet();

        if (UiOptions is not null)
        {
            CascadedOptions = UiOptions;
        }

        if (Services is not null)
        {
            CascadedServices = Services;
        }

        // Runs before the session switch below, so StopAsync acts on the player configured for the
        // current parameters.
        UpdateReadAloud();

        // Drop a session this component owns once Session or Conversation points elsewhere.
        if (_owned is not null && (Session is not null || (Conversation is not null && _owned.Conversation != Conversation)))
        {
            var abandoned = _owned;
            _owned = null;

            if (_attached == abandoned)
            {
                Detach(abandoned);

                _attached = null;
            }

            // Disposal is started but not awaited, since OnParametersSet is synchronous.
            _ = abandoned.DisposeAsync();
        }

        // Reading ActiveSession may create and store a new owned session here, or throw when no
        // session source exists.
        var current = ActiveSession;

        // Same session as before: returning avoids subscribing the handlers a second time.
        if (_attached == current)
        {
            return;
        }

        if (_attached is not null)
        {
            Detach(_attached);

            // Stops reading replies from the previous session; the returned task is not awaited.
            _readAloud?.StopAsync();
        }

        _attached = current;
        _attached.StateChanged += OnSessionStateChanged;
        _attached.TurnCompleted += OnTurnCompleted;

        // Resets the snapshot so the new session's first StateChanged compares against its own
        // generating state.
        lock (_sessionStateGate)
        {
            _renderedSession = current;
            _renderedGenerating = current.IsGenerating;
        }
    }

    /// <summary>
    /// Tries each source in turn: the cascaded transport (with the tool registry and approval
    /// policy), then a registered BitAiChatSessionFactory, then a registered IBitAiTransport, and
    /// throws when none exists.
    /// </summary>
    private BitAiChatSession CreateSession()
    {
        var transport = CascadedServices?.Transport;

        if (transport is not null)
        {
            return new BitAiChatSession(transport, Conversation, WithUiOptions(SessionOptions ?? new BitAiChatSessionOptions()),
                this.GetAiService<IBitAiToolRegistry>(), this.GetAiService<IBitAiToolApprovalPolicy>(), _services, null, null);
        }

        var factory = _services.GetService(typeof(BitAiChatSessionFactory)) as BitAiChatSessionFactory;

        if (factory is not null)
        {
            return factory.Create(Conversation, WithUiOptions(SessionOptions ?? factory.Defaults));
        }

        if (_services.GetService(typeof(IBitAiTransport)) is IBitAiTransport registeredTransport)
        {
            return new BitAiChatSession(registeredTransport, Conversation, WithUiOptions(SessionOptions ?? new BitAiChatSessionOptions()));
        }

        throw new InvalidOperationException("BitAiChat needs a session or a transport. Call services.AddBitBlazorUIAIServices(ai => ai.UseTransport<T>()) during startup, pass a Session parameter, or pass Services with a Transport.");
    }

    private BitAiChatSessionOptions WithUiOptions(BitAiChatSessionOptions options)
    {
        // The with expressions produce copies, so the options object passed in is not modified.
        if (options.Strings is null)
        {
            options = options with { Strings = Strings };
        }

        // Example: SmoothStreaming off and Pacing set yields a copy with Pacing null; with
        // SmoothStreaming on, Pacing is kept.
        if (!Options.SmoothStreaming && options.Pacing is not null)
        {
            options = options with { Pacing = null };
        }

        return options;
    }

    private void OnSessionStateChanged()
    {
        // Reads the field once so a concurrent switch cannot change the session between the check
        // and the lock.
        var session = _attached;

        if (session is null)
        {
            return;
        }

        lock (_sessionStateGate)
        {
            var generating = session.IsGenerating;

            if (session == _renderedSession && generating == _renderedGenerating)
            {
                return;
            }

            _renderedSession = session;
            _renderedGenerating = generating;
        }

        // Requested outside the lock, and only when the session or its generating flag differs
        // from the last snapshot, so repeated events with no such change cause no render.
        RequestRender();
    }

    private void OnTurnCompleted(BitAiMessage reply)
    {
        var session = _attached;

        if (session is null || _readAloud is null)
        {
            return;
        }

        // Captures the session at event time and moves the read onto the component dispatcher; the
        // call is not awaited.
        _ = InvokeAsync(() => ReadFinishedReplyAsync(session, reply));
    }

    private async Task ReadFinishedReplyAsync(BitAiChatSession session, BitAiMessage reply)
    {
        // Re-enter the component dispatcher before awaiting JS or mutating the attached player.
        if (!IsDisposing && _readAloud is { } aloud && session == _attached)
        {
            await aloud.ReadNextAsync(reply);
        }
    }

    private void Detach(BitAiChatSession session)
    {
        session.StateChanged -= OnSessionStateChanged;
        session.TurnCompleted -= OnTurnCompleted;
    }

    private void UpdateReadAloud()
    {
        // A Synthesizer parameter takes precedence, so the text-to-speech service is looked up
        // only when read-aloud is allowed and no Synthesizer is given.
        _textToSpeech = AllowReadAloud && Synthesizer is null ? this.GetAiService<IBitAiTextToSpeech>() : null;

        // Read-aloud is released when it is not allowed or when neither a Synthesizer nor the
        // text-to-speech service is available.
        if (!AllowReadAloud || (Synthesizer is null && _textToSpeech is null))
        {
            ReleaseReadAloud();

            return;
        }

        // Create the player lazily, only once read-aloud is on.
        _readAloud ??= new BitAiReadAloud(_js, SynthesizeAsync);

        // SetParametersAsync applies parameters before OnParametersSet, so this stays up to date.
        _readAloud.KeepReading = KeepReadingAloud;
    }

    /// <summary>
    /// Callback passed to the player: the Synthesizer first, else the service with
    /// ReadAloudLanguage or the player's language, else a completed task with null.
    /// </summary>
    private Task<BitAiSpeechAudio?> SynthesizeAsync(BitAiMessage reply, CancellationToken cancellationToken)
    {
        if (Synthesizer is not null)
        {
            return Synthesizer(reply, cancellationToken);
        }

        return _textToSpeech is null
            ? Task.FromResult<BitAiSpeechAudio?>(null)
            : _textToSpeech.SynthesizeAsync(reply.GetText(), ReadAloudLanguage ?? _readAloud?.Language, cancellationToken);
    }

    private void ReleaseReadAloud()
    {
        // The field is cleared before disposal starts so no other code reaches the player while it
        // is being disposed.
        var player = _readAloud;
        _readAloud = null;
        _ = player?.DisposeAsync();
    }

    private void HandleOnPinnedChange(bool pinned)
    {
        _pinned = pinned;

        RequestRender();
    }

    /// <summary>
    /// Scrolls the list to its latest message when the list exists, then returns focus to the
    /// composer.
    /// </summary>
    private async Task ScrollToLatestAsync()
    {
        if (_list is not null)
        {
            await _list.ScrollToLatestAsync(true);
        }

        await FocusComposerSafelyAsync();
    }

    private async Task OnComposerSubmitAsync(BitAiPromptSubmission submission)
    {
        // A delegate on OnSubmit replaces the default handling entirely; the session is not
        // called.
        if (OnSubmit.HasDelegate)
        {
            await OnSubmit.InvokeAsync(submission);

            return;
        }

        // The composer can receive input while an explicit Session is being replaced.
        // Never deliver a stale submission to a session whose history it did not render.
        var session = submission.Session ?? ActiveSession;
        // A submission tagged with an earlier session gets null here instead of being sent.
        var submitted = session != ActiveSession
            ? null
            : await session.SubmitAsync(submission.Text, submission.Attachments, default);

        // Null covers both a stale submission and a null result from SubmitAsync; either way the
        // submission is rejected.
        if (submitted is null)
        {
            submission.Reject();
        }
    }

    /// <summary>
    /// Sends plain text with no attachments, and does nothing while the active session is
    /// generating, even when OnSubmit is set.
    /// </summary>
    private async Task SubmitTextAsync(string text)
    {
        await FocusComposerSafelyAsync();

        if (ActiveSession.IsGenerating)
        {
            return;
        }

        if (OnSubmit.HasDelegate)
        {
            await OnSubmit.InvokeAsync(new BitAiPromptSubmission(text, Array.Empty<BitAiAttachment>()));

            return;
        }

        await ActiveSession.SubmitIfIdleAsync(text);
    }

    private async Task FocusComposerSafelyAsync()
    {
        if (IsDisposing)
        {
            return;
        }

        // Focusing uses JS interop, so disconnects, cancellation and script errors are ignored
        // rather than allowed to fail the calling handler.
        try
        {
            await FocusComposerAsync();
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (JSException) { }
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Runs its cleanup only for an explicit dispose that has not already completed.
        if (IsDisposed || !disposing)
        {
            return;
        }

        if (_attached is not null)
        {
            // Unsubscribes first so no session event reaches this component during the rest of
            // disposal.
            Detach(_attached);
        }

        _attached = null;

        var player = _readAloud;
        _readAloud = null;

        if (player is not null)
        {
            await player.DisposeAsync();
        }

        // Only the owned session is disposed here; an external Session is left to its caller.
        var session = _owned;
        _owned = null;

        if (session is not null)
        {
            await session.DisposeAsync();
        }

        await base.DisposeAsync(disposing);
    }
}
