using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Bit.BlazorUI;

/// <summary>
/// The prompt input of the <see cref="BitAiChat"/>: a composer that grows with its content, stages
/// typed and picked attachments, supports voice dictation, shows a character count, drafts what
/// has been typed until it is submitted, opens a command and mention menu with <c>/</c> and
/// <c>@</c>, understands pasted and dropped files, and submits through the <see cref="OnSubmit"/>
/// event callback, or through the <see cref="BitAiChatSession"/> when no callback is set.
/// </summary>
/// <example>
/// <code>
/// &lt;BitAiPromptInput MaxLength="@(4000)"
///                    Commands="@_commands"
///                    Mentions="@_mentions"
///                    DraftKey="@($"chat-{_chatId}")"
///                    Session="@_session"
///                    @bind-Value="@_prompt" /&gt;
/// </code>
/// </example>
public partial class BitAiPromptInput : BitAiComponentBase
{
    /// <summary>Default per attachment byte limit: 10 MB.</summary>
    public const long DefaultMaxAttachmentSize = 10L * 1024 * 1024;

    /// <summary>Default number of attachments staged at once.</summary>
    public const int DefaultMaxAttachments = 20;

    /// <summary>Default byte size up to which an attachment is read into memory at pick time.</summary>
    public const long DefaultMaxInlineSize = 256L * 1024;

    private const string SendButtonKey = "send"; // keeps the button key on both sides of its swap

    private const int MaxNotices = 3;

    private readonly List<BitAiAttachment> _attachments = [];
    private readonly Dictionary<string, StagedResources> _staged = new();
    private readonly List<BitAiAttachmentRejection> _rejections = [];
    private readonly List<MenuEntry> _menuItems = [];
    private readonly Dictionary<string, CancellationTokenSource> _uploads = new();
    private readonly Dictionary<string, ParkedDraft> _parked = new(StringComparer.Ordinal);
    private readonly List<SubmissionOrigin> _submitting = [];
    private BitAiIconClassesCache<BitButtonClassStyles> _attachButtonClasses;
    private BitAiIconClassesCache<BitButtonClassStyles> _sendButtonClasses;
    private BitAiIconClassesCache<BitButtonClassStyles> _stopButtonClasses;
    private ElementReference _textarea;
    private InputFile? _fileInput;
    private DotNetObjectReference<BitAiPromptInput>? _dotnetObj;
    private long? _registeredMaxSize;
    private bool? _registeredDisabled;
    private bool? _registeredSubmitOnEnter;
    private string? _draftKey;
    private bool _draftKeyApplied;
    private string? _restoredDraftKey;
    private string? _resizedValue;
    private int? _resizedRows;
    private int? _pendingCaret;
    private bool _focusText;
    private bool? _acceptedShow;
    private string? _acceptedTypes;
    private bool _dragging;
    private string? _interim;
    private int _menuIndex;
    private char _menuTrigger;
    private string? _menuText;
    private int _menuStart = -1; // the trigger is at [_menuStart]; the query ends at [_menuEnd]
    private int _menuEnd = -1;
    private int _menuVersion;

    [Inject] private IJSRuntime _js { get; set; } = default!;

    [CascadingParameter(Name = "BitParams.BitAiPromptInput")]
    public BitAiPromptInputParams? CascadingParameters { get; set; }

    /// <summary>
    /// Attachment types offered to the file picker, in the <c>accept</c> attribute syntax.
    /// When not set, the types are derived from the capabilities of the chat model.
    /// </summary>
    [Parameter] public string? Accept { get; set; }

    /// <summary>
    /// Whether the files the user picks, pastes, or drops may be staged and sent with a submission.
    /// </summary>
    [Parameter] public bool AllowAttachments { get; set; } = true;

    /// <summary>Whether a voice dictation button that fills the composer is shown.</summary>
    [Parameter] public bool AllowDictation { get; set; }

    /// <summary>Uploads a staged attachment. When set the uploaded attachment replaces the staged one.</summary>
    [Parameter]
    public Func<BitAiAttachment, IProgress<double>, CancellationToken, Task<BitAiAttachment>>? AttachmentUploader { get; set; }

    /// <summary>Gates attachments and dictation on the models that can use them.</summary>
    [Parameter] public BitAiModelCapabilities? Capabilities { get; set; }

    /// <inheritdoc cref="BitAiPromptInputClassStyles"/>
    [Parameter]
    [ResetClassBuilder]
    public BitAiPromptInputClassStyles? Classes { get; set; }

    /// <summary>Built-in commands offered with the <c>/</c> trigger.</summary>
    [Parameter] public IReadOnlyList<BitAiSlashCommand>? Commands { get; set; }

    /// <summary>Language of the voice dictation.</summary>
    [Parameter] public string? DictationLanguage { get; set; }

    /// <summary>Key under which the typed draft is kept by the browser, so it survives a reload.</summary>
    [Parameter] public string? DraftKey { get; set; }

    /// <summary>Whether a response is being generated. Defaults to the <see cref="Session"/> state.</summary>
    [Parameter] public bool? Generating { get; set; }

    /// <summary>Fragment rendered next to the character count, for instance shortcut keys.</summary>
    [Parameter] public RenderFragment? HintTemplate { get; set; }

    /// <summary>Maximum number of characters. When not set there is no limit.</summary>
    [Parameter] public int? MaxLength { get; set; }

    /// <summary>Items available with the <c>@</c> trigger.</summary>
    [Parameter] public IReadOnlyList<BitAiMentionItem>? Mentions { get; set; }

    /// <summary>Narrows the offered files and the attachments sent to the provider.</summary>
    [Parameter] public BitAiModel? Model { get; set; }

    /// <summary>Called whenever a pasted, dropped, or picked file is rejected.</summary>
    [Parameter] public EventCallback<BitAiAttachmentRejection> OnAttachmentRejected { get; set; }

    /// <summary>Called when dictation fails, with the reason.</summary>
    [Parameter] public EventCallback<string> OnDictationError { get; set; }

    /// <summary>Called when the user stops the conversation.</summary>
    [Parameter] public EventCallback OnStop { get; set; }

    /// <summary>
    /// Called with the prepared submission when the user submits, and when none is set the
    /// submission is delivered to the <see cref="Session"/>.
    /// </summary>
    [Parameter] public EventCallback<BitAiPromptSubmission> OnSubmit { get; set; }

    /// <summary>Hint shown in an empty composer. When not set a built-in phrase is used.</summary>
    [Parameter] public string? Placeholder { get; set; }

    /// <summary>Fragment placed before the text input, for instance a model selector.</summary>
    [Parameter] public RenderFragment? PrefixTemplate { get; set; }

    /// <summary>The conversation to submit to. Gates the generating state when <see cref="Generating"/> is not given.</summary>
    [Parameter] public BitAiChatSession? Session { get; set; }

    /// <inheritdoc cref="BitAiPromptInputClassStyles"/>
    [Parameter]
    [ResetStyleBuilder]
    public BitAiPromptInputClassStyles? Styles { get; set; }

    /// <summary>Fragment placed in the tools row, before the send button.</summary>
    [Parameter] public RenderFragment? SuffixTemplate { get; set; }

    /// <summary>Turns a recorded clip into text for the voice dictation.</summary>
    [Parameter] public Func<Stream, string, CancellationToken, Task<string>>? Transcriber { get; set; }

    /// <summary>Value of the prompt input. Supports two-way binding.</summary>
    [Parameter] public string Value { get; set; } = string.Empty;

    public IReadOnlyList<BitAiAttachment> Attachments => _attachments;

    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>Byte size up to which an attachment is read into memory at pick time, larger ones stay on the browser.</summary>
    [Parameter]
    public long MaxInlineSize { get; set; } = DefaultMaxInlineSize;

    /// <summary>Maximum size of a single attachment in bytes.</summary>
    [Parameter]
    public long MaxAttachmentSize { get; set; } = DefaultMaxAttachmentSize;

    /// <summary>Maximum number of attachments staged at once.</summary>
    [Parameter]
    public int MaxAttachments { get; set; } = DefaultMaxAttachments;

    /// <summary>
    /// The capabilities the attachments and dictation are tuned for: the explicit
    /// <see cref="Capabilities"/>, else those of the <see cref="Model"/>.
    /// </summary>
    public BitAiModelCapabilities? EffectiveCapabilities => Capabilities ?? Model?.Capabilities;

    /// <summary>Moves the keyboard focus into the text input.</summary>
    public ValueTask FocusAsync() => _js.BitAiPromptInputFocus(_textarea);

    /// <summary>Stages a file the user pasted into the composer.</summary>
    [JSInvokable("OnPastedFile")]
    public async Task _OnPastedFile(BitAiComposerFile file)
    {
        // The file is checked before the disposal test, so a null from the browser side fails
        // loudly instead of being ignored.
        ArgumentNullException.ThrowIfNull(file);

        if (IsDisposing)
        {
            return;
        }

        if (Disabled)
        {
            // While disabled, the file is still released, so its browser stream and object URL
            // don't leak.
            await ReleaseAsync(file.Content);
            await RevokePreviewAsync(file.PreviewUrl);
            return;
        }

        if (Check(file.Name, file.ContentType, file.Size) is { } reason)
        {
            await ReleaseAsync(file.Content);
            await RevokePreviewAsync(file.PreviewUrl);
            await RejectAsync(file.Name, file.ContentType, file.Size, reason);
        }
        else
        {
            var failed = false;

            try
            {
                var attachment = await file.ToAttachmentAsync(MaxAttachmentSize, MaxInlineSize, CancellationToken.None);

                _attachments.Add(attachment);
                // The browser stream is kept only for a lazy attachment, which has a
                // ContentFactory. An inline attachment has already copied its bytes.
                _staged[attachment.AttachmentId] = new StagedResources(attachment.ContentFactory is not null ? file.Content : null, file.PreviewUrl);

                StartUpload(attachment);
            }
            catch (Exception exception) when (IsReadFailure(exception))
            {
                failed = true;
            }

            if (failed)
            {
                await ReleaseAsync(file.Content);
                await RevokePreviewAsync(file.PreviewUrl);
                await RejectAsync(file.Name, file.ContentType, file.Size, BitAiAttachmentRejectionReason.ReadFailed);
            }
        }

        // Called from JS interop, off the render dispatcher, so the rerender has to go through
        // InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Stages a file the user dropped onto the composer.</summary>
    [JSInvokable("OnDroppedFile")]
    public Task _OnDroppedFile(BitAiComposerFile file) => _OnPastedFile(file);

    /// <summary>Shows or hides the drop overlay while files are dragged over the composer.</summary>
    [JSInvokable("OnDragStateChanged")]
    public Task _OnDragStateChanged(bool dragging)
    {
        // Repeated drag events with the same state are ignored, so the class builder is not reset
        // and the component is not re-rendered.
        if (IsDisposing || _dragging == dragging || (dragging && Disabled))
        {
            return Task.CompletedTask;
        }

        _dragging = dragging;
        // The class list depends on _dragging, so it has to be rebuilt for the drop class to
        // change.
        ClassBuilder.Reset();

        return InvokeAsync(StateHasChanged);
    }

    protected override string RootElementClass => "bit-aipri";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
        ClassBuilder.Register(() => _dragging ? "bit-aipri-dnd" : string.Empty);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        if (Disabled && _dragging)
        {
            _dragging = false;
            ClassBuilder.Reset();
        }

        base.OnParametersSet();
    }

    protected override async Task OnParametersSetAsync()
    {
        // The first parameters set only record the key. Switching drafts applies only to later
        // changes of DraftKey.
        if (_draftKeyApplied is false)
        {
            _draftKeyApplied = true;
            _draftKey = DraftKey;
        }
        else if (string.Equals(_draftKey, DraftKey, StringComparison.Ordinal) is false)
        {
            await ApplyDraftKeyAsync(_draftKey, DraftKey);
        }

        /// Attachments staged under other settings are checked again when what is accepted changes.
        var show = ShowAttachments;
        var accept = EffectiveAccept;

        // Done on any change in whether attachments are shown or in which types are accepted, so
        // staged files that no longer fit are dropped and reported.
        if (_acceptedShow != show || string.Equals(_acceptedTypes, accept, StringComparison.Ordinal) is false)
        {
            _acceptedShow = show;
            _acceptedTypes = accept;

            await DropUnacceptedAttachmentsAsync();
        }

        await base.OnParametersSetAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (IsDisposing)
        {
            return;
        }

        if (_focusText)
        {
            _focusText = false;

            try
            {
                // The focus is best effort: losing the circuit or being cancelled just skips it.
                await _textarea.FocusAsync();
            }
            catch (JSDisconnectedException)
            {
            }
            catch (OperationCanceledException)
            {
            }
            catch (JSException)
            {
            }
        }

        if (ShowAttachments)
        {
            // Registered again only when the size limit or the disabled state changed. The browser
            // handlers receive both as arguments.
            if (_registeredMaxSize != MaxAttachmentSize || _registeredDisabled != Disabled)
            {
                // One reference is created and reused across registrations, and disposed in
                // DisposeAsync.
                _dotnetObj ??= DotNetObjectReference.Create(this);

                _registeredMaxSize = MaxAttachmentSize;
                _registeredDisabled = Disabled;

                await _js.BitAiPromptInputRegisterPaste(UniqueId, _textarea, _dotnetObj, MaxAttachmentSize, Disabled);
                await _js.BitAiPromptInputRegisterDrop(UniqueId, RootElement, _dotnetObj, MaxAttachmentSize, Disabled);
            }
        }
        else if (_registeredMaxSize is not null)
        {
            _registeredMaxSize = null;
            _registeredDisabled = null;

            await _js.BitAiPromptInputUnregisterPaste(UniqueId);
            await _js.BitAiPromptInputUnregisterDrop(UniqueId);
        }

        if (_registeredSubmitOnEnter != Options.SubmitOnEnter)
        {
            _registeredSubmitOnEnter = Options.SubmitOnEnter;

            await _js.BitAiPromptInputRegisterSubmitKey(UniqueId, _textarea, Options.SubmitOnEnter);
        }

        /// The stored draft is loaded once per key, and only into an empty composer.
        if (string.Equals(_restoredDraftKey, _draftKey, StringComparison.Ordinal) is false)
        {
            // Recorded before the await, so a render running at the same time doesn't start a
            // second read for the same key.
            var key = _restoredDraftKey = _draftKey;

            if (key is not null && string.IsNullOrEmpty(Value))
            {
                var stored = await _js.BitAiPromptInputReadDraft(key);

                // Conditions are checked again after the await: the user may have typed, switched
                // threads or disposed in the meantime.
                if (string.IsNullOrEmpty(stored) is false &&
                    IsDisposing is false &&
                    string.Equals(_draftKey, key, StringComparison.Ordinal) &&
                    string.IsNullOrEmpty(Value))
                {
                    Value = stored;

                    await ValueChanged.InvokeAsync(Value);

                    StateHasChanged();
                }
            }
        }

        // Disposal could have begun during the awaits above, and the remaining calls touch the
        // DOM.
        if (IsDisposing)
        {
            return;
        }

        // Resized only when the text or the row limit changed, which saves an interop call on
        // every render.
        if (_resizedValue != Value || _resizedRows != Options.MaxComposerRows)
        {
            _resizedValue = Value;
            _resizedRows = Options.MaxComposerRows;

            await _js.BitAiPromptInputAutoResize(_textarea, Options.MaxComposerRows);
        }

        if (_pendingCaret is { } caret)
        {
            _pendingCaret = null;

            await _js.BitAiPromptInputSetCaret(_textarea, caret);
        }
    }

    private string MenuId => _Id + "-mnu";

    private string CounterId => _Id + "-ctr";

    private bool IsGenerating => Generating ?? Session?.IsGenerating ?? false;

    private bool MenuOpen => _menuItems.Count > 0;

    private bool HasMenu => Commands is { Count: > 0 } || Mentions is { Count: > 0 };

    /// <summary>
    /// Whether the menu may open at all: there are items to offer and the draft holds a trigger character.
    /// </summary>
    private bool MenuCanOpen =>
        Value.Length > 0 &&
        HasMenu &&
        Value.AsSpan().IndexOfAny('/', '@') >= 0;

    private bool ShowAttachments =>
        AllowAttachments &&
        (EffectiveCapabilities is { } capabilities
            ? (capabilities & (BitAiModelCapabilities.Vision | BitAiModelCapabilities.Audio | BitAiModelCapabilities.Documents)) != 0
            : true);

    /// <summary>Dictation is offered when it is allowed and the model takes audio input.</summary>
    private bool ShowDictation =>
        AllowDictation &&
        (EffectiveCapabilities is { } capabilities ? capabilities.HasFlag(BitAiModelCapabilities.Audio) : true);

    /// <summary>Derived from the capabilities when none is given.</summary>
    private string? EffectiveAccept => Accept ?? AcceptFromCapabilities();

    /// <summary>
    /// Example: with a limit of 4000, the counter warns at 400 characters remaining. With a limit
    /// of 50, the floor of 10 applies.
    /// </summary>
    private bool NearLimit => MaxLength is { } limit && limit - Value.Length <= Math.Max(10, limit / 10);

    private string CounterClass =>
        MaxLength is { } limit && Value.Length > limit
            ? "bit-aipri-ctr bit-aipri-ctn bit-aipri-cto"
            : NearLimit
                ? "bit-aipri-ctr bit-aipri-ctn"
                : "bit-aipri-ctr";

    private bool HasContent => !string.IsNullOrWhiteSpace(Value) || _attachments.Count > 0;

    private bool InterruptsOnSubmit => Session?.Options.InterruptOnSubmit == true;

    /// <summary>
    /// When a submit interrupts the running response, the button shows Send as soon as there is
    /// something to submit.
    /// </summary>
    private bool ShowStop => IsGenerating && (!InterruptsOnSubmit || !CanSubmit);

    /// <summary>No attachment is still uploading or has failed an upload, a submission won't take either.</summary>
    private bool AttachmentsReady => _attachments.TrueForAll(attachment =>
        attachment.Status is not (BitAiAttachmentStatus.Uploading or BitAiAttachmentStatus.Failed));

    /// <summary>
    /// A text longer than MaxLength blocks the submit even though the textarea also caps it,
    /// because a restored draft can exceed the cap.
    /// </summary>
    private bool CanSubmit => !Disabled &&
                              !(IsGenerating && !InterruptsOnSubmit) &&
                              HasContent &&
                              AttachmentsReady &&
                              (MaxLength is not { } limit || Value.Length <= limit);

    /// <summary>
    /// Whether the composer has something for its own key handling to act on, so it may
    /// claim <kbd>Escape</kbd> back from the surface behind it.
    /// </summary>
    private bool ActsOnEscape => !Disabled && (MenuOpen || IsGenerating);

    /// <summary>
    /// Rendered on the text input, so a surrounding surface leaves a plain
    /// <kbd>Escape</kbd> to the composer.
    /// </summary>
    private string? EscapeClaim => ActsOnEscape ? "claim" : null;

    private string OptionId(int index) => _Id + "-opt-" + index;

    private BitButtonClassStyles _AttachButtonClasses => _attachButtonClasses.Get(
        "bit-icon-ai bit-icon-ai--Attach", Classes?.AttachButton, BitAiIconClasses.With);

    private BitButtonClassStyles _SendButtonClasses => _sendButtonClasses.Get(
        "bit-icon-ai bit-icon-ai--Send", Classes?.SendButton, BitAiIconClasses.With);

    private BitButtonClassStyles _StopButtonClasses => _stopButtonClasses.Get(
        "bit-icon-ai bit-icon-ai--StopSolid", Classes?.SendButton, BitAiIconClasses.With);

    /// <summary>
    /// Takes the typed value: an open menu is kept in step with the new text, otherwise a menu may
    /// open at the position of the edit, then the draft is saved and the caret is read again.
    /// </summary>
    private async Task HandleOnInput(string value)
    {
        if (Disabled)
        {
            return;
        }

        var before = Value;

        Value = value ?? string.Empty;

        if (MenuOpen)
        {
            // An open menu is re-anchored by the change in length rather than by a caret read, so
            // that typing into the query keeps its items in step.
            RefreshStaleMenu();
        }
        else if (MenuCanOpen)
        {
            // Here the caret is estimated from the difference between the old and new text,
            // because the DOM caret isn't read until UpdateMenuAsync runs.
            UpdateMenu(CaretAfterEdit(before, Value));
        }

        await ValueChanged.InvokeAsync(Value);
        await SaveDraftAsync();
        await UpdateMenuAsync();
    }

    private async Task HandleOnKeyDown(KeyboardEventArgs e)
    {
        if (Disabled)
        {
            return;
        }

        // Composition keys belong to the candidate window and the control sees none of them, so
        // navigating, accepting, or dismissing then would act on a menu the user can't see.
        if (IsComposing(e))
        {
            return;
        }

        /// Everything below moves, accepts, or dismisses the menu against its stored anchor, which
        /// is useless once the text under it no longer holds it.
        RefreshStaleMenu();

        if (MenuOpen)
        {
            switch (e.Key)
            {
                case "ArrowDown":
                    // Wraps around, so ArrowDown on the last item moves to the first one.
                    _menuIndex = (_menuIndex + 1) % _menuItems.Count;
                    return;

                case "ArrowUp":
                    // Adding Count keeps the left operand non-negative, so ArrowUp on item 0 moves
                    // to the last item.
                    _menuIndex = (_menuIndex - 1 + _menuItems.Count) % _menuItems.Count;
                    return;

                // A modified Enter, such as Ctrl+Enter, skips the menu and falls through to the
                // submit check below.
                case "Enter" or "Tab" when !e.ShiftKey && !e.CtrlKey && !e.AltKey && !e.MetaKey:
                    await AcceptMenuItemAsync(_menuIndex);
                    return;
            }
        }

        if (e.Key == "Escape")
        {
            // Only a plain Escape acts, and only while the composer claims it, so the same keypress
            // doesn't also close a surface around the composer.
            if (!ActsOnEscape || !e.IsPlainEscape())
            {
                return;
            }

            if (MenuOpen)
            {
                DismissMenu();
            }
            else
            {
                await StopAsync();
            }

            return;
        }

        // Shift+Enter and Alt+Enter insert a line break. Ctrl or Meta with Enter submits even when
        // SubmitOnEnter is off.
        if (e.Key != "Enter" || e.ShiftKey || e.AltKey)
        {
            return;
        }

        if (!(e.CtrlKey || e.MetaKey) && !Options.SubmitOnEnter)
        {
            return;
        }

        await SubmitAsync();
    }

    private Task HandleOnKeyUp(KeyboardEventArgs e)
    {
        if (Disabled)
        {
            return Task.CompletedTask;
        }

        /// Caret moves that no input event reports recheck the menu, <c>input</c> already covers
        /// typing, deletion, and pasting.
        return e.Key is "ArrowLeft" or "ArrowRight" or "Home" or "End" ? UpdateMenuAsync() : Task.CompletedTask;
    }

    private void HandleOnBlur()
    {
        if (MenuOpen)
        {
            DismissMenu();
        }
    }

    /// <returns>Whether keydown belongs to an IME composition rather than to the user.</returns>
    private static bool IsComposing(KeyboardEventArgs e) => e.IsComposing || e.Key == "Process";

    /// <summary>Stops the generation while the stop button is shown, submits otherwise.</summary>
    private Task SendOrStopAsync() => ShowStop ? StopAsync() : SubmitAsync();

    private async Task SubmitAsync()
    {
        if (!CanSubmit)
        {
            return;
        }

        var text = Value;
        // The attachments are copied into the submission before _attachments is cleared below, so
        // the submission keeps its own list.
        var submission = new BitAiPromptSubmission(Value.Trim(), [.. _attachments]) { Session = Session };
        var origin = new SubmissionOrigin(_draftKey);
        var staged = new Dictionary<string, StagedResources>();

        // The staged stream and preview move with the submission. If the submission is declined,
        // RestoreAsync puts them back, so they are neither released twice nor lost.
        foreach (var attachment in _attachments)
        {
            if (_staged.Remove(attachment.AttachmentId, out var resources))
            {
                staged[attachment.AttachmentId] = resources;
            }
        }

        /// The composer is cleared up front, a declined submission restores the text and the
        /// attachments below rather than losing what the user typed.
        Value = string.Empty;
        _attachments.Clear();
        _rejections.Clear();
        _interim = null;
        DismissMenu();
        // Registered so that ApplyDraftKeyAsync can re-key this origin if the thread switches
        // while the handler is still awaiting.
        _submitting.Add(origin);

        string? clearedKey = origin.Key;

        try
        {
            await ValueChanged.InvokeAsync(Value);

            if (clearedKey is not null)
            {
                await _js.BitAiPromptInputClearDraft(clearedKey);
            }

            /// A submission that the handler or the session declines restores its draft.
            if (OnSubmit.HasDelegate)
            {
                await OnSubmit.InvokeAsync(submission);
            }
            else if (Session is not null && await Session.SubmitAsync(submission.Text, submission.Attachments) is null)
            {
                submission.Reject();
            }
        }
        finally
        {
            // Removed even when the handler throws. Otherwise later key switches would keep
            // treating the submission as in flight.
            _submitting.Remove(origin);
        }

        if (submission.IsRejected)
        {
            // Uses origin.Key rather than text captured at submit time, because a thread switch in
            // the meantime may have moved the key.
            await RestoreAsync(origin.Key, text, submission.Attachments, staged);
        }
    }

    /// <summary>
    /// Puts back what a declined submission took: the staged files return to the composer, in
    /// front of what the user typed since the submission left.
    /// </summary>
    private async Task RestoreAsync(string? key, string text, IReadOnlyList<BitAiAttachment> attachments,
        Dictionary<string, StagedResources> staged)
    {
        /// A composer being disposed has nowhere to put the attachments back, so their resources
        /// are released and only the text returns to the stored draft.
        if (IsDisposing)
        {
            foreach (var resources in staged.Values)
            {
                await ReleaseAsync(resources);
            }

            if (key is not null)
            {
                await RestoreStoredDraftAsync(key, text);
            }

            return;
        }

        foreach (var (attachmentId, resources) in staged)
        {
            _staged[attachmentId] = resources;
        }

        // The declined text goes in front of anything typed since. Example: "hello" declined after
        // "more" was typed gives "hello\nmore".
        Value = Value.Length == 0 ? text : text + "\n" + Value;
        // Skips attachment ids that are already present, so an attachment that came back some
        // other way is not duplicated.
        _attachments.InsertRange(0, attachments.Where(x => !_attachments.Any(b => b.AttachmentId == x.AttachmentId)));

        await ValueChanged.InvokeAsync(Value);
        await SaveDraftAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Puts the text back into the stored draft when the component has nothing to bring it back
    /// with: the submit cleared the stored draft before handing the text over.
    /// </summary>
    private async Task RestoreStoredDraftAsync(string key, string text)
    {
        try
        {
            var stored = await _js.BitAiPromptInputReadDraft(key);

            await _js.BitAiPromptInputWriteDraft(key, string.IsNullOrEmpty(stored) ? text : text + "\n" + stored);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException)
        {
        }
        catch (ObjectDisposedException)
        {
            /// The component and its host are being torn down together.
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Composers of different threads share one instance, so a new thread replaces the draft of
    /// the one left behind instead of receiving its half-written text, and the thread the user
    /// comes back to regains its own. Writes happen only for drafts, a conversation without one
    /// works entirely from memory, binding aside.
    /// </summary>
    private async Task ApplyDraftKeyAsync(string? previous, string? next)
    {
        _draftKey = next;

        /// A submission in flight marks its text with the key it holds, wherever the draft wanders
        /// in the meantime, so declining it still brings it back to the thread it left.
        if (previous is null || next is null || _submitting.Count > 0)
        {
            var before = Value;

            foreach (var submission in _submitting)
            {
                if (string.Equals(submission.Key, previous, StringComparison.Ordinal))
                {
                    submission.Key = next;
                }
            }

            /// A thread that parked a draft while it was away takes it back, so half-written text
            /// survives the round trip through another conversation.
            ParkedDraft? parked = null;

            // Only a non-null next key can hold a parked draft. The out value is meaningful only
            // when Remove returns true, hence the null-forgiving use below.
            var merged = next is not null && _parked.Remove(next, out parked);

            if (merged)
            {
                // Empty sides are skipped so that no stray separator is added. Otherwise the
                // current text comes first, then the parked text, joined by a newline.
                Value = parked!.Text.Length == 0 ? Value : Value.Length == 0 ? parked.Text : Value + "\n" + parked.Text;
                _attachments.AddRange(parked.Attachments.Where(
                    attachment => !_attachments.Exists(x => x.AttachmentId == attachment.AttachmentId)));
            }

            /// A composer that holds text counts as restored, so the next render doesn't load the
            /// stored draft over it.
            var holdsText = !string.IsNullOrEmpty(Value);

            // A null key lets the next render read the stored draft into the empty composer. A
            // non-null key blocks that read.
            _restoredDraftKey = holdsText ? next : null;

            if (!string.Equals(before, Value, StringComparison.Ordinal))
            {
                await ValueChanged.InvokeAsync(Value);
            }

            if (holdsText)
            {
                /// The taken key keeps an older snapshot, left alone it would come back with the
                /// next render as the draft of the wrong thread.
                if (previous is not null)
                {
                    await _js.BitAiPromptInputClearDraft(previous);
                }

                await SaveDraftAsync();
            }

            /// A pending draft is revalidated against the incoming thread's file types, otherwise
            /// files the user was already shown as unsupported would be submitted anyway.
            if (merged)
            {
                await DropUnacceptedAttachmentsAsync();
            }

            return;
        }

        var text = Value;

        if (text.Length > 0 || _attachments.Count > 0)
        {
            /// The attachments stay with the draft rather than returning to the staged slot, so
            /// their completed uploads keep applying and clearing them cancels nothing that is
            /// needed again.
            _parked[previous] = new ParkedDraft(text, [.. _attachments]);
        }

        _attachments.Clear();
        _rejections.Clear();
        _interim = null;
        DismissMenu();

        // A thread that comes back takes its parked draft from memory, and _restoredDraftKey then
        // blocks a reload from storage over it.
        if (_parked.Remove(next, out var held))
        {
            Value = held.Text;
            _attachments.AddRange(held.Attachments);
            _restoredDraftKey = next;
        }
        else
        {
            Value = string.Empty;
            _restoredDraftKey = null;
        }

        /// The draft left behind stays stored under its own key for when its thread comes back.
        await _js.BitAiPromptInputWriteDraft(previous, text);

        if (!string.Equals(text, Value, StringComparison.Ordinal))
        {
            await ValueChanged.InvokeAsync(Value);
        }

        await DropUnacceptedAttachmentsAsync();
    }

    private async Task StopAsync()
    {
        Session?.Stop();
        await OnStop.InvokeAsync();
    }

    private async Task HandleOnTranscript(string transcript)
    {
        _interim = null;
        DismissMenu();

        Value = string.IsNullOrEmpty(Value) ? transcript : Value + " " + transcript;

        if (MaxLength is { } limit && Value.Length > limit)
        {
            Value = Value[..limit];
        }

        await ValueChanged.InvokeAsync(Value);
        await SaveDraftAsync();
    }

    private void HandleOnInterim(string interim)
    {
        _interim = interim;
    }

    private void HandleOnListeningChanged(bool listening)
    {
        if (!listening)
        {
            _interim = null;
        }
    }

    private ValueTask SaveDraftAsync()
    {
        return _draftKey is null ? ValueTask.CompletedTask : _js.BitAiPromptInputWriteDraft(_draftKey, Value);
    }

    private async Task OpenFilePickerAsync()
    {
        if (Disabled)
        {
            return;
        }

        ///<remarks>
        /// Hidden upload element with a visible button
        /// <see href="https://www.w3docs.com/snippets/html/how-to-create-a-custom-file-input-with-html-css-and-javascript.html" />
        ///</remarks>
        if (_fileInput?.Element is { } element)
        {
            await _js.BitAiPromptInputClick(element);
        }
    }

    /// <summary>
    /// Picked files up to <see cref="MaxInlineSize"/> are read into memory right away, larger
    /// ones are read when they are sent.
    /// </summary>
    private async Task HandleOnFilesSelected(InputFileChangeEventArgs args)
    {
        if (Disabled)
        {
            return;
        }

        IReadOnlyList<IBrowserFile> files;

        try
        {
            // Asks for at least one file, so a selection of zero files doesn't make the call
            // throw.
            files = args.GetMultipleFiles(Math.Max(1, args.FileCount));
        }
        catch (InvalidOperationException)
        {
            /// GetMultipleFiles throws when more files were selected than it accepts.
            await RejectAsync(string.Empty, string.Empty, 0, BitAiAttachmentRejectionReason.TooMany);
            return;
        }

        // The position matches the file's index in the input element, which the preview call
        // needs.
        var position = -1;

        foreach (var file in files)
        {
            position++;

            /// Checked first so an unwanted file never crosses its bytes
            if (Check(file.Name, file.ContentType, file.Size) is { } reason)
            {
                await RejectAsync(file.Name, file.ContentType, file.Size, reason);
                continue;
            }

            string? preview = null;

            /// A picked image lends its own pixels for the preview, no bytes cross
            if (BitAiAttachment.InferKind(file.ContentType, file.Name) == BitAiAttachmentKind.Image &&
                _fileInput?.Element is { } element)
            {
                preview = await _js.BitAiPromptInputPreviewFromInput(element, position, file.Name);
            }

            try
            {
                await StageAsync(file.Name, file.ContentType, file.Size,
                    ct => ValueTask.FromResult(file.OpenReadStream(MaxAttachmentSize, ct)),
                    preview,
                    null);
            }
            /// A file that can't be read is rejected on its own, the next file still gets its chance.
            catch (Exception exception) when (IsReadFailure(exception))
            {
                await RevokePreviewAsync(preview);
                await RejectAsync(file.Name, file.ContentType, file.Size, BitAiAttachmentRejectionReason.ReadFailed);
            }

            /// Ownership passed to the attachment or dropped with a failed read
            preview = null;
        }
    }

    private async Task RemoveAttachmentAsync(BitAiAttachment attachment)
    {
        // RemoveAll by id covers a list entry that was already replaced with an uploaded copy.
        _attachments.RemoveAll(a => a.AttachmentId == attachment.AttachmentId);

        CancelUpload(attachment.AttachmentId);

        /// Chip indices shift, keyboard focus would otherwise fall with the removed element
        _focusText = true;

        if (_staged.Remove(attachment.AttachmentId, out var resources))
        {
            await ReleaseAsync(resources);
        }
    }

    /// <summary>
    /// Removes the staged attachments that are no longer accepted, for instance after the model
    /// was switched, and reports them as rejected.
    /// </summary>
    private async Task DropUnacceptedAttachmentsAsync()
    {
        if (_attachments.Count == 0)
        {
            return;
        }

        // Iterates over a snapshot, because matching entries are removed from _attachments inside
        // the loop.
        foreach (var attachment in _attachments.ToArray())
        {
            var contentType = attachment.ContentType ?? string.Empty;

            // Hiding attachments altogether rejects every staged file, whatever its type.
            if (ShowAttachments && IsAccepted(attachment.Name, contentType))
            {
                continue;
            }

            _attachments.Remove(attachment);

            CancelUpload(attachment.AttachmentId);

            if (_staged.Remove(attachment.AttachmentId, out var resources))
            {
                await ReleaseAsync(resources);
            }

            await RejectAsync(attachment.Name, contentType, attachment.Size ?? 0,
                BitAiAttachmentRejectionReason.TypeNotAllowed);
        }
    }

    /// <summary>
    /// Stages a file: up to <see cref="MaxInlineSize"/> its bytes are read now and the browser
    /// stream of <paramref name="owner"/> is released, larger files are read when they are sent.
    /// </summary>
    private async Task StageAsync(
        string name, string contentType, long size,
        Func<CancellationToken, ValueTask<Stream>> open,
        string? previewUrl, IJSStreamReference? owner)
    {
        BitAiAttachment attachment;

        // Example: with the default 256 KB limit, a 100 KB file is copied into memory now, while a
        // 2 MB file stays lazy and keeps its browser stream.
        if (size <= MaxInlineSize)
        {
            await using var stream = await open(CancellationToken.None);

            // The capacity is clamped to what an int can hold. The stream itself is opened with
            // MaxAttachmentSize as its limit.
            using var buffer = new MemoryStream((int)Math.Clamp(size, 0, int.MaxValue));

            await stream.CopyToAsync(buffer);

            attachment = BitAiComposerFile.CreateAttachment(name, contentType, buffer.ToArray(), previewUrl);

            /// The browser stream is no longer needed once its bytes are on .NET
            await ReleaseAsync(owner);

            // Cleared so that the staged record doesn't keep a reference that has already been
            // released.
            owner = null;
        }
        else
        {
            attachment = BitAiComposerFile.CreateLazyAttachment(name, contentType, size, open, previewUrl);
        }

        _attachments.Add(attachment);
        _staged[attachment.AttachmentId] = new StagedResources(owner, previewUrl);

        StartUpload(attachment);
    }

    /// <summary>
    /// Starts the upload of a staged attachment in the background when an uploader is set, the
    /// submission waits until it is done.
    /// </summary>
    private void StartUpload(BitAiAttachment attachment)
    {
        if (AttachmentUploader is not { } upload)
        {
            return;
        }

        var cts = new CancellationTokenSource();

        _uploads[attachment.AttachmentId] = cts;

        ReplaceAttachment(attachment.AttachmentId, attachment with
        {
            Status = BitAiAttachmentStatus.Uploading,
            Progress = 0
        });

        // Deliberately not awaited. UploadAsync marshals its result back through InvokeAsync.
        _ = UploadAsync(upload, attachment, cts);
    }

    private async Task UploadAsync(
        Func<BitAiAttachment, IProgress<double>, CancellationToken, Task<BitAiAttachment>> upload,
        BitAiAttachment attachment,
        CancellationTokenSource cts)
    {
        var id = attachment.AttachmentId;

        BitAiAttachment? uploaded = null;

        try
        {
            // The progress reporter holds this cts, so reports from an upload that has been
            // superseded or cancelled are ignored.
            uploaded = await upload(attachment, new UploadProgress(this, id, cts), cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            /// Removed or component gone, its render state is gone too.
            return;
        }
        catch (Exception)
        {
            /// Rendered as failed below
        }

        // The upload finished, but the attachment was removed or the component was disposed in the
        // meantime, so its result is discarded.
        if (cts.IsCancellationRequested)
        {
            return;
        }

        await InvokeAsync(() =>
        {
            /// A removal or a newer upload of the same attachment took over meanwhile.
            if (!_uploads.TryGetValue(id, out var current) || current != cts)
            {
                return;
            }

            _uploads.Remove(id);
            // Disposed only by the owner that removed it from _uploads. CancelUpload disposes it
            // in the other paths, so it is never disposed twice.
            cts.Dispose();

            if (IsDisposing)
            {
                return;
            }

            /// An attachment the uploader left staged or uploading counts as uploaded, a failed
            /// upload marks the staged attachment as failed.
            var result = uploaded is null
                ? attachment with { Status = BitAiAttachmentStatus.Failed, Progress = null }
                : uploaded.Status is BitAiAttachmentStatus.Pending or BitAiAttachmentStatus.Uploading
                    ? uploaded with { Status = BitAiAttachmentStatus.Ready, Progress = null }
                    : uploaded;

            ReplaceAttachment(id, result);

            /// The staged resources follow an uploaded attachment that came back with a new id.
            if (result.AttachmentId != id && _staged.Remove(id, out var staged))
            {
                _staged[result.AttachmentId] = staged;
            }

            StateHasChanged();
        });
    }

    /// <summary>Also inside a parked draft, so an upload that finishes while its thread is away applies.</summary>
    private void ReplaceAttachment(string attachmentId, BitAiAttachment attachment)
    {
        if (FindAttachment(attachmentId, out var index) is { } list)
        {
            list[index] = attachment;
        }
    }

    private List<BitAiAttachment>? FindAttachment(string attachmentId, out int index)
    {
        index = _attachments.FindIndex(a => a.AttachmentId == attachmentId);

        if (index >= 0)
        {
            return _attachments;
        }

        foreach (var parked in _parked.Values)
        {
            index = parked.Attachments.FindIndex(a => a.AttachmentId == attachmentId);

            if (index >= 0)
            {
                return parked.Attachments;
            }
        }

        return null;
    }

    private void CancelUpload(string attachmentId)
    {
        if (!_uploads.Remove(attachmentId, out var cts))
        {
            return;
        }

        cts.Cancel();
        cts.Dispose();
    }

    private sealed class UploadProgress(BitAiPromptInput owner, string attachmentId, CancellationTokenSource cts) : IProgress<double>
    {
        public void Report(double value)
        {
            if (cts.IsCancellationRequested || double.IsNaN(value))
            {
                return;
            }

            // Progress is clamped to 0..1. NaN is dropped above because Math.Clamp would pass NaN
            // through.
            var fraction = Math.Clamp(value, 0, 1);

            _ = owner.InvokeAsync(() =>
            {
                if (!owner._uploads.TryGetValue(attachmentId, out var current) || current != cts)
                {
                    return;
                }

                if (owner.FindAttachment(attachmentId, out var index) is not { } list ||
                    list[index].Status != BitAiAttachmentStatus.Uploading)
                {
                    return;
                }

                list[index] = list[index] with { Progress = fraction };
                owner.RequestRender();
            });
        }
    }

    private BitAiAttachmentRejectionReason? Check(string name, string contentType, long size)
    {
        // The count check comes first, so once the limit is reached every further file is reported
        // as TooMany whatever its type or size.
        if (_attachments.Count >= MaxAttachments)
        {
            return BitAiAttachmentRejectionReason.TooMany;
        }

        if (!IsAccepted(name, contentType))
        {
            return BitAiAttachmentRejectionReason.TypeNotAllowed;
        }

        if (size > MaxAttachmentSize)
        {
            return BitAiAttachmentRejectionReason.TooLarge;
        }

        return null;
    }

    /// <summary>Matches a file against the accept list: extensions, wildcard media types, and exact media types.</summary>
    private bool IsAccepted(string name, string contentType)
    {
        var accept = EffectiveAccept;

        // No accept list, whether given or derived, means every type is accepted.
        if (string.IsNullOrWhiteSpace(accept))
        {
            return true;
        }

        foreach (var pattern in accept.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var matches = pattern.StartsWith('.')
                ? name.EndsWith(pattern, StringComparison.OrdinalIgnoreCase)
                : pattern.EndsWith("/*", StringComparison.Ordinal)
                    ? contentType.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase)
                    : string.Equals(pattern, contentType, StringComparison.OrdinalIgnoreCase);

            if (matches)
            {
                return true;
            }
        }

        return false;
    }

    private static async Task ReleaseAsync(IJSStreamReference? content)
    {
        if (content is null)
        {
            return;
        }

        try
        {
            await content.DisposeAsync();
        }
        /// The circuit is gone, and the browser stream with it.
        catch (JSDisconnectedException)
        {
        }
        catch (JSException)
        {
            /// The stream is already gone in the browser.
        }
        catch (ObjectDisposedException)
        {
            /// The DOM is being torn down with the component.
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ReleaseAsync(StagedResources staged)
    {
        await ReleaseAsync(staged.Content);
        await RevokePreviewAsync(staged.PreviewUrl);
    }

    private async Task RevokePreviewAsync(string? previewUrl)
    {
        if (string.IsNullOrEmpty(previewUrl))
        {
            return;
        }

        try
        {
            await _js.BitAiPromptInputRevokePreview(previewUrl);
        }
        /// A closed circuit means the object lives in the browser's memory only, which the DOM
        /// teardown there reclaims.
        catch (JSDisconnectedException)
        {
        }
        catch (JSException)
        {
            /// The DOM is being torn down.
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RejectAsync(string name, string contentType, long size, BitAiAttachmentRejectionReason reason)
    {
        var rejection = new BitAiAttachmentRejection(name, contentType, size, reason);

        _rejections.Add(rejection);

        // Only the newest three notices are kept. Every rejection still reaches
        // OnAttachmentRejected.
        if (_rejections.Count > MaxNotices)
        {
            _rejections.RemoveAt(0);
        }

        await OnAttachmentRejected.InvokeAsync(rejection);
    }

    private string RejectionMessage(BitAiAttachmentRejection rejection) => rejection.Reason switch
    {
        BitAiAttachmentRejectionReason.TooLarge => Strings.AttachmentTooLarge(rejection.FileName, MaxAttachmentSize),
        BitAiAttachmentRejectionReason.TooMany => Strings.AttachmentTooMany(rejection.FileName, MaxAttachments),
        BitAiAttachmentRejectionReason.TypeNotAllowed => Strings.AttachmentTypeNotAllowed(rejection.FileName),
        _ => Strings.AttachmentReadFailed(rejection.FileName)
    };

    private void DismissRejections()
    {
        _rejections.Clear();
    }

    /// <summary>
    /// Rechecks the trigger after the composer changed, so the menu keeps offering the items that
    /// fit the trigger the draft actually holds. A draft written beneath the composer may replace
    /// its content outright, in which case the menu no longer anchors anything and closes.
    /// </summary>
    private async Task UpdateMenuAsync()
    {
        /// Every keystroke takes up to two sequential caret reads, typing fast or holding a key
        /// would stack them up, and only the read of the newest state may decide the menu,
        /// otherwise a read that landed late could close or reopen it against text the user has
        /// since changed.
        var version = ++_menuVersion;

        if (!MenuCanOpen)
        {
            /// Without a trigger in the draft, opening the menu only to close it right away
            /// would cost a caret read per keystroke.
            CloseMenu();
            return;
        }

        /// The control reports a caret that may point at text it has not rendered, paths that
        /// already handed it the value leave DOM state which still predates it, so the read stays
        /// bounded to the draft it is read against and falls back to the end, which is where the
        /// control leaves the caret when there is nothing newer to report.
        var caret = await _js.BitAiPromptInputGetCaret(_textarea) ?? Value.Length;

        // The composer may have changed or started disposing while the caret read was pending, so
        // only the read that matches the newest version may rebuild the menu.
        if (IsDisposing || version != _menuVersion)
        {
            return;
        }

        // Taken before UpdateMenu clears the list, so the highlighted entry can be found again by
        // its reference in the rebuilt menu.
        var current = MenuOpen ? _menuItems[_menuIndex] : null;

        UpdateMenu(Math.Clamp(caret, 0, Value.Length));

        /// The highlight stays on the item it was on when the rebuilt menu still offers that item.
        if (current is not null)
        {
            var reached = current;
            var position = _menuItems.FindIndex(e => ReferenceEquals(e.Command, reached.Command) && ReferenceEquals(e.Mention, reached.Mention));

            if (position >= 0)
            {
                _menuIndex = position;
            }
        }
    }

    /// <summary>
    /// Restricted to a single inserted span rather than the longest match anywhere, so a word that
    /// happens to occur elsewhere in the draft can't be mistaken for where the caret went.
    /// </summary>
    private static int CaretAfterEdit(string before, string after)
    {
        // Only one contiguous edit is assumed: the common prefix and the common suffix are
        // trimmed, and the caret lands where the suffix begins. Example: "ab" to "a@b" gives
        // prefix 1 and suffix 1, so the caret is at 3 - 1 = 2, right after the inserted '@'.
        var prefix = before.AsSpan().CommonPrefixLength(after);
        // The suffix may not overlap the prefix. Without this bound, "aa" to "aaa" would count a
        // suffix of 2 and put the caret before the text that was inserted.
        var maximum = Math.Min(before.Length, after.Length) - prefix;
        var suffix = 0;

        while (suffix < maximum && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix])
        {
            suffix++;
        }

        return after.Length - suffix;
    }

    /// <remarks>
    /// The query is part of neither the trigger nor the replaced span, rerunning the derivation
    /// with the caret at the trigger yields exactly the menu the open menu was built from: the
    /// trigger satisfies the validity checks and no character between it and the caret is a
    /// boundary, so the items continue to fit.
    /// </remarks>
    private void RefreshStaleMenu()
    {
        if (!MenuOpen || string.Equals(_menuText, Value, StringComparison.Ordinal))
        {
            return;
        }

        // Maps the old menu end onto the new text by the change in length. Example: with _menuText
        // "hi @jo", _menuEnd 6 and the new Value "hi @joh", the position is 6 + 7 - 6 = 7, just
        // after the typed character.
        var position = Math.Clamp(_menuEnd + Value.Length - (_menuText?.Length ?? 0), 0, Value.Length);
        var highlighted = _menuIndex;

        UpdateMenu(position);

        if (highlighted < _menuItems.Count)
        {
            _menuIndex = highlighted;
        }
    }

    /// <remarks>
    /// Walks left from the caret to the nearest trigger or whitespace. A trigger opens the menu
    /// only when it starts a token, a <c>/</c> only at the very start of the draft, and the query
    /// between the trigger and the caret filters the items.
    /// </remarks>
    private void UpdateMenu(int caret)
    {
        CloseMenu();

        var trigger = caret - 1;

        // Walks left until it reaches whitespace or a trigger. Any other character belongs to the
        // query.
        while (trigger >= 0 && !char.IsWhiteSpace(Value[trigger]) && Value[trigger] is not ('/' or '@'))
        {
            trigger--;
        }

        if (trigger < 0)
        {
            return;
        }

        var kind = Value[trigger];

        /// A `/` or `@` inside a word, as in a path or an e-mail address, is no trigger, and a `/` counts only at the start
        if (kind is '/' or '@' &&
            (trigger == 0 || char.IsWhiteSpace(Value[trigger - 1])) &&
            !(kind == '/' && trigger != 0))
        {
            var query = Value[(trigger + 1)..caret];

            // Only a space ends the query here. Other whitespace already stops the leftward walk
            // before a trigger is reached.
            if (query.Contains(' '))
            {
                return;
            }

            if (kind == '/' && Commands is { Count: > 0 } commands)
            {
                foreach (var command in commands)
                {
                    if (command.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        _menuItems.Add(new MenuEntry("/" + command.Name, command.Description, command.Icon, Command: command, Mention: null));
                    }
                }
            }
            else if (kind == '@' && Mentions is { Count: > 0 } mentions)
            {
                foreach (var mention in mentions)
                {
                    if (mention.Label.Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        _menuItems.Add(new MenuEntry(mention.Label, mention.Description, mention.Icon, Command: null, Mention: mention));
                    }
                }
            }

            // An empty filter result leaves the menu closed. CloseMenu has already reset every
            // anchor field, so MenuOpen stays false.
            if (_menuItems.Count == 0)
            {
                return;
            }

            _menuTrigger = kind;
            _menuStart = trigger;
            _menuEnd = caret;
            /// Stored verbatim, replacing the field later relies on Value being exactly this
            _menuText = Value;
            _menuIndex = 0;
        }
    }

    /// <remarks>
    /// The start, the end, and the landing position all come from the state the user chose the
    /// item from, when the draft held something else by then the menu is rebuilt for the current
    /// text and the item is looked up again, given up on only when it is no longer offered.
    /// Without this, a draft written beneath the composer in between would have its text replaced
    /// with the selection's template and its caret moved, which is end-state corruption rather
    /// than an error the user could undo.
    /// </remarks>
    private async Task AcceptMenuItemAsync(int index)
    {
        if (Disabled || index < 0 || index >= _menuItems.Count)
        {
            return;
        }

        var entry = _menuItems[index];

        // The item was picked against an older text. The menu is rebuilt and the same command or
        // mention is looked up by reference, so the replacement span fits the current Value.
        if (!string.Equals(_menuText, Value, StringComparison.Ordinal))
        {
            RefreshStaleMenu();

            /// The chosen item is looked up again in the menu rebuilt for the current text
            index = _menuItems.FindIndex(e => ReferenceEquals(e.Command, entry.Command) && ReferenceEquals(e.Mention, entry.Mention));

            if (index < 0)
            {
                DismissMenu();
                return;
            }

            entry = _menuItems[index];
        }

        // The trigger index and the query end are clamped to the current length, so slicing can't
        // throw if Value became shorter.
        var before = _menuStart >= 0 ? Math.Min(_menuStart, Value.Length) : Value.Length;
        var after = Math.Clamp(_menuEnd, before, Value.Length);
        var head = Value[..before];
        var tail = Value[after..];

        // Dismissed before the handler or the value callbacks run, so a caret read still in flight
        // can't reopen the menu against the new text.
        DismissMenu();

        // A command with a handler only removes "/query" from the text and then runs. It never
        // inserts its Template.
        if (entry.Command is { Handler: { } handler } and not null)
        {
            /// An interactive command replaces the trigger span with nothing, its template isn't
            /// inserted, the command runs through its handler instead.
            Value = head + tail;

            await ValueChanged.InvokeAsync(Value);
            await SaveDraftAsync();

            await handler();

            return;
        }

        var replacement = entry.Command is { } command
            ? command.Template ?? "/" + command.Name + " "
            : "@" + entry.Mention!.Label + " ";

        /// Spaces supplied by the template shouldn't stack with the ones already around the token
        if (replacement.EndsWith(' ') && tail.StartsWith(' '))
        {
            tail = tail[1..];
        }

        Value = head + replacement + tail;

        // Applied after the next render, in OnAfterRenderAsync, so the caret lands right after the
        // inserted text and not at the end of the value.
        _pendingCaret = head.Length + replacement.Length;

        await ValueChanged.InvokeAsync(Value);
        await SaveDraftAsync();
    }

    private void DismissMenu()
    {
        /// A caret read still in flight must not reopen the dismissed menu.
        _menuVersion++;
        CloseMenu();
    }

    private void CloseMenu()
    {
        _menuItems.Clear();
        _menuIndex = 0;
        _menuStart = -1;
        _menuEnd = -1;
        _menuText = null;
        _menuTrigger = '\0';
    }

    private string? AcceptFromCapabilities()
    {
        if (EffectiveCapabilities is not { } capabilities)
        {
            return null;
        }

        List<string> patterns = new(4);

        if (capabilities.HasFlag(BitAiModelCapabilities.Vision))
        {
            patterns.Add("image/*");
        }

        if (capabilities.HasFlag(BitAiModelCapabilities.Audio))
        {
            patterns.Add("audio/*");
        }

        if (capabilities.HasFlag(BitAiModelCapabilities.Documents))
        {
            patterns.Add("application/pdf");
            // The extension pattern covers PDFs whose browser media type is missing or generic.
            patterns.Add(".pdf");
            patterns.Add("text/*");
        }

        return patterns.Count == 0 ? null : string.Join(',', patterns);
    }

    /// <summary>
    /// Unregisters the browser handlers, cancels the running uploads, and releases the staged
    /// resources of the composer.
    /// </summary>
    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Repeated calls, and calls with disposing set to false, do nothing. Only the managed path
        // releases interop resources.
        if (IsDisposed || !disposing)
        {
            return;
        }

        try
        {
            if (_registeredMaxSize is not null)
            {
                _registeredMaxSize = null;

                await _js.BitAiPromptInputUnregisterPaste(UniqueId);
                await _js.BitAiPromptInputUnregisterDrop(UniqueId);
            }

            if (_registeredSubmitOnEnter is not null)
            {
                _registeredSubmitOnEnter = null;

                await _js.BitAiPromptInputUnregisterSubmitKey(UniqueId);
            }
        }
        /// A gone circuit never leaves the disposal, the references below must still go.
        catch (JSDisconnectedException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            // Snapshot of the keys, because CancelUpload removes entries from _uploads.
            foreach (var id in _uploads.Keys.ToArray())
            {
                CancelUpload(id);
            }

            // Runs even after a failed unregister, so streams and preview URLs are still released.
            foreach (var resources in _staged.Values)
            {
                await ReleaseAsync(resources);
            }

            _staged.Clear();
            _dotnetObj?.Dispose();
            _dotnetObj = null;
        }

        await base.DisposeAsync(disposing);
    }

    /// <summary>A staged file broke between the selection and its send.</summary>
    private static bool IsReadFailure(Exception exception) => exception is
        IOException or
        JSException or
        JSDisconnectedException or
        InvalidOperationException or
        ArgumentException or
        FormatException or
        OperationCanceledException;

    /// <summary>Where a submission left its text, so a negative decision can put it back both in the slot and in local storage.</summary>
    private sealed class SubmissionOrigin(string? key)
    {
        public string? Key { get; set; } = key;
    }

    private sealed record StagedResources(IJSStreamReference? Content, string? PreviewUrl);

    /// <summary>What switching away from a thread keeps of its composer, drafts and ready files stay where the user left them.</summary>
    private sealed record ParkedDraft(string Text, List<BitAiAttachment> Attachments);

    private sealed record MenuEntry(
        string Label, string? Description, string? Icon, BitAiSlashCommand? Command, BitAiMentionItem? Mention);
}
