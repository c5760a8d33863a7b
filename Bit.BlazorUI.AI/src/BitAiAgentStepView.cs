/*
 * Shows one agent step and keeps that view current as the step changes. OnParametersSet subscribes
 * to the Changed event of the current Step and moves that subscription when a different instance
 * arrives; each change then syncs the clock and requests a render. SyncClock runs a one-second
 * timer only while the step is Running with a StartedAt, so the elapsed time keeps repainting, and
 * it is called on both parameter updates and step changes. _gate serializes the timer's creation
 * and disposal between SyncClock and DisposeAsync, and DisposeAsync also drops the event
 * subscription.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Bit.BlazorUI;

public partial class BitAiAgentStepView : BitAiComponentBase
{
    /// <summary>
    /// Repaint period of the elapsed-time clock, used for both the first tick and every later one.
    /// </summary>
    private static readonly TimeSpan _ClockInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Guards _clock so that starting, stopping and disposing the timer never interleave across
    /// threads.
    /// </summary>
    private readonly object _gate = new();

    // Fleeting elapsed-time repaint loop: live only while the step is Running with a real start time.
    private Timer? _clock;
    /// <summary>
    /// Whether the failure detail region is expanded; it starts collapsed and is reset whenever a
    /// different Step instance arrives.
    /// </summary>
    private bool _showErrorDetail;
    /// <summary>
    /// Step instance whose Changed event is currently hooked; it is compared by reference to detect
    /// a new Step.
    /// </summary>
    private BitAiAgentStep? _subscribed;

    /// <summary>
    /// Status that the registered class lambda last saw; it is null before the first render, and
    /// the switch maps null to the pending class.
    /// </summary>
    private BitAiAgentStepStatus? _classStatus;
    private BitAiIconClassesCache<BitTagClassStyles> _toolCallTagClasses = new();

    private static readonly RenderFragment _runningDots = builder =>
    {
        builder.OpenComponent<BitBouncingDotsLoading>(0);

        builder.AddComponentParameter(1, nameof(BitBouncingDotsLoading.Inline), true);

        builder.AddComponentParameter(2, nameof(BitBouncingDotsLoading.Role), "none");

        builder.AddComponentParameter(3, nameof(BitBouncingDotsLoading.Class), "bit-aiasv-tld");

        builder.CloseComponent();
    };

    [Parameter, ResetClassBuilder] public BitAiAgentStepViewClassStyles? Classes { get; set; }

    /// <summary>
    /// When provided, each tool-call id resolves through it; an unknown id keeps the raw id as its
    /// name.
    /// </summary>
    [Parameter] public BitAiConversation? Conversation { get; set; }

    [Parameter, EditorRequired] public BitAiAgentStep Step { get; set; } = default!;

    [Parameter, ResetStyleBuilder] public BitAiAgentStepViewClassStyles? Styles { get; set; }

    [CascadingParameter(Name = "BitParams.BitAiAgentStepView"), AllowNull] public BitAiAgentStepViewParams CascadingParameters { get; set; }

    protected override string RootElementClass => "bit-aiasv";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);

        ClassBuilder.Register(() => _classStatus switch
        {
            BitAiAgentStepStatus.Running => "bit-aiasv-run",
            BitAiAgentStepStatus.Blocked => "bit-aiasv-blk",
            BitAiAgentStepStatus.Completed => "bit-aiasv-cmp",
            BitAiAgentStepStatus.Failed => "bit-aiasv-fld",
            BitAiAgentStepStatus.Skipped => "bit-aiasv-skp",
            _ => "bit-aiasv-pnd",
        });
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        // A new instance moves the subscription and collapses the error detail, while re-passing
        // the same instance keeps both.
        if (!ReferenceEquals(_subscribed, Step))
        {
            if (_subscribed is not null) _subscribed.Changed -= OnStepChanged;

            _subscribed = Step;

            _subscribed.Changed += OnStepChanged;

            _showErrorDetail = false;
        }

        SyncClock();

        base.OnParametersSet();
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Returns without doing anything when the component is already disposed or the call is not
        // an explicit disposal.
        if (IsDisposed || !disposing) return;

        lock (_gate)
        {
            _clock?.Dispose();

            _clock = null;
        }

        if (_subscribed is not null) _subscribed.Changed -= OnStepChanged;

        _subscribed = null;

        await base.DisposeAsync(disposing);
    }

    private void OnStepChanged(BitAiAgentStep step)
    {
        SyncClock();

        RequestRender();
    }

    /// <summary>Keeps the elapsed-time timer live exactly while a step is <see cref="BitAiAgentStepStatus.Running"/> with a real start.</summary>
    private void SyncClock()
    {
        // Computed outside the lock, which only protects the timer field.
        var shouldRun = !IsDisposing && _subscribed is { Status: BitAiAgentStepStatus.Running, StartedAt: not null };

        lock (_gate)
        {
            // IsDisposing is checked again under the lock so that a disposal starting after
            // shouldRun was computed does not get a fresh timer.
            if (shouldRun && _clock is null && !IsDisposing)
            {
                _clock = new(_ => RequestRender(), null, _ClockInterval, _ClockInterval);
            }
            else if (!shouldRun && _clock is not null)
            {
                _clock.Dispose();

                _clock = null;
            }
        }
    }
}
