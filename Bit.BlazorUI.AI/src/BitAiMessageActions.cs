using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Bit.BlazorUI;

/// <summary>
/// The hover 'ActionBar' under an assistant message: copy, read-aloud, regenerate, feedback.
/// </summary>
public partial class BitAiMessageActions : BitAiComponentBase
{
    /// <summary>
    /// One cache per icon button, so each button keeps its own class set and the caches never
    /// overwrite each other's icon choice.
    /// </summary>
    private BitAiIconClassesCache<BitButtonClassStyles> _readAloudButtonClasses;
    private BitAiIconClassesCache<BitButtonClassStyles> _regenerateButtonClasses;
    private BitAiIconClassesCache<BitButtonClassStyles> _positiveButtonClasses;
    private BitAiIconClassesCache<BitButtonClassStyles> _negativeButtonClasses;

    /// <summary>
    /// The read-aloud player whose changes this component currently listens to.
    /// </summary>
    private BitAiReadAloud? _subscribedReadAloud;

    /// <summary>
    /// The reading state observed at the last render (the player state changes outside of
    /// parameter updates, so the component listens to the player).
    /// </summary>
    private bool _renderedReading;

    /// <summary>
    /// The 'failed' state observed at the last render; a failed read-aloud must show the error.
    /// </summary>
    private bool _renderedFailed;

    [Inject]
    private IJSRuntime _js { get; set; } = default!;

    /// <summary>
    /// Parameters can be passed to this component from the parent component,
    /// this property is useful for re-using the parent component markup and simply overriding the required parameters.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiMessageActions")]
    public BitAiMessageActionsParams? CascadingParameters { get; set; }

    /// <summary>
    /// Gets or sets the read-aloud player used by the actions of the messages in this cascade scope.
    /// </summary>
    [CascadingParameter]
    private BitAiReadAloud? CascadedReadAloud { get; set; }

    [Parameter, ResetClassBuilder]
    public BitAiMessageActionsClassStyles? Classes { get; set; }

    /// <summary>
    /// Gets or sets whether regenerate is allowed.
    /// </summary>
    [Parameter]
    public bool CanRegenerate { get; set; } = true;

    /// <summary>
    /// Gets or sets additional content rendered after the built-in actions.
    /// </summary>
    [Parameter]
    public RenderFragment? ExtraActionsTemplate { get; set; }

    /// <summary>
    /// Gets or sets the message the actions operate on.
    /// </summary>
    [Parameter, EditorRequired]
    public BitAiMessage? Message { get; set; }

    /// <summary>
    /// Raised with the new feedback kind when thumbs-up/down is clicked (same kind again clears it).
    /// </summary>
    [Parameter]
    public EventCallback<BitAiFeedbackKind> OnFeedback { get; set; }

    /// <summary>
    /// Gets or sets whether the action bar stays visible without hovering over the message
    /// (for example on the last one).
    /// </summary>
    [Parameter, ResetClassBuilder]
    public bool Pinned { get; set; }

    /// <summary>
    /// Gets or sets the read-aloud player used by the read-aloud action.
    /// </summary>
    [Parameter]
    public BitAiReadAloud? ReadAloud { get; set; }

    /// <summary>
    /// Gets or sets the conversation session used for regenerate.
    /// </summary>
    [Parameter]
    public BitAiChatSession? Session { get; set; }

    /// <summary>
    /// Gets or sets whether the thumbs-up/down actions are shown.
    /// </summary>
    [Parameter]
    public bool ShowFeedback { get; set; } = true;

    [Parameter, ResetStyleBuilder]
    public BitAiMessageActionsClassStyles? Styles { get; set; }

    protected override string RootElementClass => "bit-aimac";

    /// <summary>
    /// The player passed as a parameter wins; the cascaded one is the fallback.
    /// </summary>
    private BitAiReadAloud? _ReadAloud => ReadAloud ?? CascadedReadAloud;

    /// <summary>
    /// The icon follows the player's current state for this message. The class set is rebuilt on
    /// every render, not stored.
    /// </summary>
    private BitButtonClassStyles _ReadAloudButtonClasses
    {
        get
        {
            // A missing player counts as not reading, so the button shows the read-aloud icon.
            bool reading = _ReadAloud?.IsReading(Message!) == true;
            return _readAloudButtonClasses.Get(
                reading ? "bit-icon-ai bit-icon-ai--StopSolid" : "bit-icon-ai bit-icon-ai--ReadOutLoud",
                Classes?.ReadAloudButton,
                BitAiIconClasses.With);
        }
    }

    private BitButtonClassStyles _RegenerateButtonClasses =>
        _regenerateButtonClasses.Get("bit-icon-ai bit-icon-ai--Refresh", Classes?.RegenerateButton, BitAiIconClasses.With);

    /// <summary>
    /// The solid icon marks the kind already chosen. Clicking it again clears the choice.
    /// </summary>
    private BitButtonClassStyles _PositiveButtonClasses =>
        _positiveButtonClasses.Get(
            Message!.Feedback == BitAiFeedbackKind.Positive ? "bit-icon-ai bit-icon-ai--LikeSolid" : "bit-icon-ai bit-icon-ai--Like",
            Classes?.FeedbackButton,
            BitAiIconClasses.With);

    private BitButtonClassStyles _NegativeButtonClasses =>
        _negativeButtonClasses.Get(
            Message!.Feedback == BitAiFeedbackKind.Negative ? "bit-icon-ai bit-icon-ai--DislikeSolid" : "bit-icon-ai bit-icon-ai--Dislike",
            Classes?.FeedbackButton,
            BitAiIconClasses.With);

    /// <summary>
    /// The catalog model name when the model is a known one, the raw id otherwise.
    /// </summary>
    private string? _ModelName
    {
        get
        {
            // A missing or empty model id hides the model label, because the markup only shows it
            // when this value is not null.
            string? id = Message!.Metadata?.ModelId;
            if (string.IsNullOrEmpty(id))
                return null;

            string? name = this.GetAiService<IBitAiModelCatalog>()?.FindModel(id)?.Name;
            // An unknown id, or a catalog entry with an empty name, falls back to the raw id, so
            // the label is never empty once an id exists.
            return string.IsNullOrEmpty(name) ? id : name;
        }
    }

    /// <summary>
    /// The message time in the configured or browser time zone, the local time otherwise.
    /// </summary>
    private string _Time
    {
        get
        {
            // A configured zone always wins over the browser's. Without either, the time uses the
            // server-side local zone until the browser answers.
            TimeZoneInfo? zone = Options.TimeZone ?? _browserTimeZone;

            return (zone is not null
                ? TimeZoneInfo.ConvertTime(Message!.CreatedAt, zone)
                : Message!.CreatedAt.ToLocalTime()).ToString("t");
        }
    }

    /// <summary>
    /// The machine-readable instant for the datetime attribute. It uses invariant culture and UTC,
    /// so it does not depend on the display zone; for example 2024-03-05T14:07:09Z.
    /// </summary>
    private string _Instant => Message!.CreatedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private async Task ToggleReadAloudAsync()
    {
        // Does nothing while disabled or when no player is available from either the parameter or
        // the cascade.
        if (Disabled || _ReadAloud is not { } player)
            return;

        await player.ToggleAsync(Message!);
    }

    /// <summary>
    /// Re-renders only when the observed reading/failed state changed.
    /// </summary>
    private void OnReadAloudChanged()
    {
        // The player raises Changed for every message, so only a change for this message triggers
        // a render.
        bool reading = _ReadAloud?.IsReading(Message!) == true;
        bool failed = _ReadAloud?.HasFailed(Message!) == true;

        if (reading == _renderedReading && failed == _renderedFailed)
            return;

        _renderedReading = reading;
        _renderedFailed = failed;

        // The player changes outside parameter updates, so the render must be requested here.
        RequestRender();
    }

    private async Task RegenerateAsync()
    {
        if (Disabled || Session is null)
            return;

        await Session.RegenerateAsync(Message!.MessageId);
    }

    /// <summary>
    /// Stores the feedback and raises. The same kind again takes it off; anything else replaces it.
    /// </summary>
    private async Task SetFeedbackAsync(BitAiFeedbackKind feedback)
    {
        if (Disabled)
            return;

        // Example: Positive then Positive gives None; Positive then Negative gives Negative.
        BitAiFeedbackKind next = Message!.Feedback == feedback ? BitAiFeedbackKind.None : feedback;

        // The message stores the new value before the callback runs, so handlers already see the
        // updated feedback.
        Message.SetFeedback(next);

        await OnFeedback.InvokeAsync(next);
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Guards against running the cleanup twice.
        if (IsDisposed || !disposing)
            return;

        // The player outlives this component, so the subscription must be dropped.
        if (_subscribedReadAloud is not null)
        {
            _subscribedReadAloud.Changed -= OnReadAloudChanged;
            _subscribedReadAloud = null;
        }

        await base.DisposeAsync(disposing);
    }
}

public partial class BitAiMessageActions
{
    protected override void RegisterCssClasses()
    {
        ClassBuilder
            .Register(() => Classes?.Root)
            .Register(() => Pinned ? "bit-aimac-pin" : string.Empty);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }
}

public partial class BitAiMessageActions
{
    protected override void OnParametersSet()
    {
        // Cascaded values are applied first, so the player and message read below reflect them.
        CascadingParameters?.UpdateParameters(this);

        base.OnParametersSet();

        // The snapshot is taken on every parameter update, so a message change does not trigger a
        // spurious render from OnReadAloudChanged.
        BitAiReadAloud? player = _ReadAloud;
        _renderedReading = player?.IsReading(Message!) == true;
        _renderedFailed = player?.HasFailed(Message!) == true;

        // Same player: the existing subscription stays, and the handler is never attached twice.
        if (ReferenceEquals(player, _subscribedReadAloud))
            return;

        // The old player must be unsubscribed, otherwise its events would keep reaching this
        // component after the switch.
        if (_subscribedReadAloud is not null)
            _subscribedReadAloud.Changed -= OnReadAloudChanged;

        _subscribedReadAloud = player;

        if (player is not null)
            player.Changed += OnReadAloudChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        BitAiReadAloud? player = _subscribedReadAloud;

        // Prepare only when the actions are visible. The IsDisposed check covers a disposal during
        // the awaited base call.
        if (player is not null && Options.ShowMessageActions && !IsDisposed)
            await player.PrepareAsync();

        // The browser is asked at most once, and only when a time is shown and no zone is
        // configured.
        if (_browserTimeZoneAsked || !Options.ShowTimestamps || Options.TimeZone is not null)
            return;

        // The flag is set before the await, so a render that happens during the call does not ask
        // again.
        _browserTimeZoneAsked = true;
        _browserTimeZone = await BitAiBrowserTimeZone.GetAsync(_js);

        // A null answer keeps the local-time fallback, so no re-render is needed.
        if (_browserTimeZone is not null && !IsDisposed)
            StateHasChanged();
    }
}

/// <summary>
/// ClassStyles allows customizing the internal structure and style of the BitAiMessageActions component
/// </summary>
public class BitAiMessageActionsClassStyles
{
    public string? Root { get; set; }

    public string? Actions { get; set; }

    public BitButtonClassStyles? ReadAloudButton { get; set; }

    public string? ReadAloudStatus { get; set; }

    public BitButtonClassStyles? RegenerateButton { get; set; }

    public BitButtonClassStyles? FeedbackButton { get; set; }

    public string? Model { get; set; }

    public string? Time { get; set; }
}
