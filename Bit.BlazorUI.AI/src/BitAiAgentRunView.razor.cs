namespace Bit.BlazorUI;

public partial class BitAiAgentRunView : BitAiComponentBase
{
    private string _promptId = string.Empty;
    private readonly object _gate = new();
    private readonly Dictionary<string, object?> _answerInputAttributes;
    private BitAiAgentRun? _subscribed;
    private Timer? _clock;
    private TimeSpan _clockInterval;
    private bool _answering;
    private string? _draft;
    private bool _focusSteps;
    private bool _promptRendered;
    private ElementReference _steps;

    public BitAiAgentRunView()
    {
        _answerInputAttributes = new Dictionary<string, object?>
        {
            { "aria-labelledby", string.Empty },
        };
    }

#if NET9_0_OR_GREATER
    [CascadingParameter(Name = "BitParams.BitAiAgentRunView")]
    public BitAiAgentRunViewParams? CascadingParameters { get; set; }
#endif

    [Parameter, ResetClassBuilder] public BitAiAgentRunViewClassStyles? Classes { get; set; }
    [Parameter] public EventCallback<string> OnRespond { get; set; }
    [Parameter, EditorRequired] public BitAiAgentRun Run { get; set; } = default!;
    [Parameter] public BitAiChatSession? Session { get; set; }
    [Parameter, ResetStyleBuilder] public BitAiAgentRunViewClassStyles? Styles { get; set; }

    [Parameter] public TimeSpan ClockInterval { get; set; } = TimeSpan.FromSeconds(1.0);

    protected override string RootElementClass => "bit-aiarv";

    protected override void RegisterCssClasses() =>
        ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() =>
        StyleBuilder.Register(() => Styles?.Root);

    protected override void OnInitialized()
    {
        _promptId = $"{UniqueId}-prm";
        _answerInputAttributes["aria-labelledby"] = _promptId;

        base.OnInitialized();
    }

    protected override void OnParametersSet()
    {
#if NET9_0_OR_GREATER
        CascadingParameters?.UpdateParameters(this);
#endif

        if (!ReferenceEquals(_subscribed, Run))
        {
            if (_subscribed is not null)
            {
                _subscribed.Changed -= OnRunChanged;
            }

            _subscribed = Run;
            _subscribed.Changed += OnRunChanged;
            _draft = string.Empty;
        }

        SyncClock();

        base.OnParametersSet();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (_focusSteps && !_promptRendered)
        {
            _focusSteps = false;
            await FocusStepsAsync();
        }
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        if (IsDisposed || !disposing)
        {
            return;
        }

        lock (_gate)
        {
            _clock?.Dispose();
            _clock = null;
        }

        if (_subscribed is not null)
        {
            _subscribed.Changed -= OnRunChanged;
        }
        _subscribed = null;

        await base.DisposeAsync(disposing);
    }

    private void OnRunChanged(BitAiAgentRun run)
    {
        SyncClock();
        RequestRender();
    }

    private void SyncClock()
    {
        var tracked = _subscribed;
        var active = !IsDisposing && tracked is not null
                     && tracked.CompletedAt is null
                     && tracked.Status is not BitAiAgentRunStatus.Failed;

        lock (_gate)
        {
            if (active && _clock is null && !IsDisposing)
            {
                _clockInterval = ClockInterval;
                _clock = new Timer(_ => RequestRender(), null, _clockInterval, _clockInterval);
                return;
            }

            if (active && _clock is not null && _clockInterval != ClockInterval)
            {
                // The parameter changed mid-run: restart the tick at the new cadence
                _clockInterval = ClockInterval;
                _clock.Change(_clockInterval, _clockInterval);
                return;
            }

            if (!active && _clock is not null)
            {
                _clock.Dispose();
                _clock = null;
            }
        }
    }

    private async Task FocusStepsAsync()
    {
        if (IsDisposing)
        {
            return;
        }

        try
        {
            await _steps.FocusAsync(preventScroll: true);
        }
        // The transcript has disconnected between the render decision and the deferred focus call
        catch (JSDisconnectedException)
        {
        }
        // The component disposed before the awaited interop call could observe its token
        catch (OperationCanceledException)
        {
        }
        // The element is temporarily unavailable
        catch (JSException)
        {
        }
    }

    private Task HandleOnAnswerEnter(KeyboardEventArgs _)
    {
        return string.IsNullOrWhiteSpace(_draft) ? Task.CompletedTask : RespondAsync(_draft);
    }

    private async Task RespondAsync(string answer)
    {
        if (Disabled || _answering || string.IsNullOrWhiteSpace(answer))
        {
            return;
        }

        _answering = true;
        _focusSteps = true;

        try
        {
            if (OnRespond.HasDelegate)
            {
                await OnRespond.InvokeAsync(answer);
            }
            else if (Session is not null && await Session.RespondToAgentAsync(Run.RunId, answer) is null)
            {
                return;
            }

            _draft = string.Empty;
        }
        finally
        {
            _answering = false;

            if (_subscribed?.Status is BitAiAgentRunStatus.WaitingForInput)
            {
                _focusSteps = false;
            }
        }
    }
}
