/*
 * Drives one tour from start to end. StartAsync reads the browser environment and the stored
 * record, picks the first step and hands it to ShowStepAsync. Each step change takes a new
 * activation number, saves progress, then either waits for the step's route or asks the browser to
 * find the target through ActivateAsync. Browser callbacks and navigation events feed
 * ApplyGeometryAsync and ApplyMissingAsync, which set Status, Placement and TargetRect and raise
 * Changed for the UI. EndAsync records the end reason, releases the step and focus, writes the
 * final record and publishes the closing event; transient browser and store failures are logged
 * and replaced by fallbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Logging;

namespace Bit.Bonboarding;

/// <summary>
/// One running tour: walks its steps in order, waits for routes and targets, places the popover,
/// answers the browser's reports, keeps the stored record up to date and ends with a reason.
/// </summary>
/// <remarks>
/// Work runs on the caller's context (the circuit's, in Blazor); every step change takes a new
/// activation number, so work of an older step that resumes after an await drops its result.
/// </remarks>
internal sealed class BonboardingTourSession : IBonboardingTourSession, IBonboardingInteropCallbacks, IAsyncDisposable, IDisposable
{
    private readonly BonboardingOptions _options;
    private readonly IBonboardingInterop _interop;
    private readonly IBonboardingStore _store;
    private readonly IBonboardingLocalizer _localizer;
    private readonly NavigationManager? _navigation;
    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    private readonly Func<BonboardingEvent, ValueTask> _publish;
    private readonly TimeProvider _time;
    /// <summary>
    /// Actions whose handler is still running; InvokeActionAsync uses this set to drop a second
    /// click on the same action until the first one finishes.
    /// </summary>
    private readonly HashSet<BonboardingStepAction> _running = [];

    /// <summary>
    /// Replaced by what InitializeAsync reports and left Unknown when that call fails; its
    /// reduced-motion and right-to-left flags feed each step's resolved options.
    /// </summary>
    private BonboardingBrowserEnvironment _environment = BonboardingBrowserEnvironment.Unknown;
    private BonboardingRecord? _record;
    /// <summary>
    /// True once UseStoredRecord has run, even with a null record, so StartAsync does not read the
    /// store again.
    /// </summary>
    private bool _recordGiven;
    /// <summary>
    /// The last measurement received; ActivateAsync compares its Sequence with the answer to
    /// ActivateStepAsync and keeps the newer one.
    /// </summary>
    private BonboardingStepGeometry? _geometry;
    /// <summary>
    /// Stays -1 until the first step is chosen; LeaveStepAsync, OnLocationChanged and the final
    /// event's step all check it.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// +1 or -1, the direction of the last move; the Skip behaviour uses it to pass a missing
    /// target in the same direction.
    /// </summary>
    private int _direction = 1;
    /// <summary>
    /// Bumped by every step change, route leave, end and dispose; async work captures it and drops
    /// its result when it no longer matches.
    /// </summary>
    private long _activation;
    /// <summary>
    /// The activation whose StepShown was published; 0 means the current step has not been shown,
    /// so no StepLeft is due.
    /// </summary>
    private long _shownActivation;
    private DateTimeOffset _stepShownAt;
    private bool _hiddenWait;
    /// <summary>
    /// Set only after AttachAsync succeeds, so DetachAsync calls the browser only when there is
    /// something to detach.
    /// </summary>
    private bool _attached;
    private bool _disposed;

    public BonboardingTourSession(
        BonboardingTourDefinition tour,
        BonboardingOptions options,
        IBonboardingInterop interop,
        IBonboardingStore store,
        IBonboardingLocalizer localizer,
        NavigationManager? navigation,
        IServiceProvider services,
        ILogger<BonboardingTourSession> logger,
        Func<BonboardingEvent, ValueTask> publish,
        TimeProvider time)
    {
        Tour = tour;
        _options = options;
        _interop = interop;
        _store = store;
        _localizer = localizer;
        _navigation = navigation;
        _services = services;
        _logger = logger;
        _publish = publish;
        _time = time;
    }

    /// <summary>
    /// "bb" plus the first 12 hex characters of a new GUID; every browser call for this session is
    /// keyed by it.
    /// </summary>
    public string Id { get; } = "bb" + Guid.NewGuid().ToString("N")[..12];

    public BonboardingTourDefinition Tour { get; }

    /// <summary>A preview plays the tour without reading or writing its record.</summary>
    public bool IsPreview { get; init; }

    public BonboardingTourStatus Status { get; private set; } = BonboardingTourStatus.Idle;

    public BonboardingTourEndReason? EndReason { get; private set; }

    public DateTimeOffset StartedAt { get; private set; }

    public BonboardingStepDefinition CurrentStep => _index >= 0 ? Tour.Steps[_index] : null!;

    public int CurrentIndex => _index;

    public int DisplayPosition => _index + 1;

    public int DisplayCount => Tour.Steps.Count;

    public bool IsFirstStep => _index == 0;

    public bool IsLastStep => _index == Tour.Steps.Count - 1;

    /// <summary>
    /// Disposal counts as finished, so a disposed session ignores commands even without an end
    /// reason.
    /// </summary>
    public bool IsFinished => EndReason is not null || _disposed;

    /// <summary>Started and not ended: showing a step or waiting to.</summary>
    public bool IsActive => !IsFinished && Status is BonboardingTourStatus.Running or BonboardingTourStatus.Waiting or BonboardingTourStatus.Paused;

    public bool IsLive => IsActive;

    public bool IsWaiting => IsActive && Status == BonboardingTourStatus.Waiting;

    /// <summary>Waiting for the visitor to come back to the step's route.</summary>
    public bool IsAway => IsWaiting && WaitReason == BonboardingWaitReason.Route;

    /// <summary>Waiting for a target whose step hides until it appears (<see cref="BonboardingMissingTargetBehavior.Hide"/>).</summary>
    public bool IsHidden => IsWaiting && _hiddenWait;

    public BonboardingWaitReason WaitReason { get; private set; }

    public BonboardingEffectiveStepOptions? CurrentOptions { get; private set; }

    public string? ValidationMessage { get; private set; }

    public BonboardingPlacementResult? Placement { get; private set; }

    public BonboardingRect? TargetRect { get; private set; }

    public BonboardingTargetIssue? TargetIssue { get; private set; }

    public event EventHandler<BonboardingTourSessionChangedEventArgs>? Changed;

    /// <summary>
    /// A preview never persists; otherwise the tour's own setting, when set, wins over the global
    /// one.
    /// </summary>
    private bool Persists => !IsPreview && (Tour.Persist ?? _options.Persist);

    /// <summary>Hands over the record the service already read, so the start does not read it again.</summary>
    public void UseStoredRecord(BonboardingRecord? record)
    {
        _record = record;
        _recordGiven = true;
    }

    public bool IsRunning(BonboardingStepAction action) => _running.Contains(action);

    /// <summary>
    /// Starts at the asked step, or where the stored record left off; a start that is cancelled
    /// before it begins leaves the session <see cref="BonboardingTourStatus.Idle"/>.
    /// </summary>
    public async Task StartAsync(BonboardingStartOptions options, CancellationToken cancellationToken = default)
    {
        // A session starts once: an ended, disposed or already started session, a cancelled token
        // or a tour without steps returns with Status unchanged.
        if (IsFinished || Status != BonboardingTourStatus.Idle || cancellationToken.IsCancellationRequested || Tour.Steps.Count == 0)
        {
            return;
        }

        // Status becomes Running before the first await, so a second StartAsync made during the
        // browser calls stops at the guard above.
        StartedAt = _time.GetUtcNow();
        Status = BonboardingTourStatus.Running;

        // The browser calls use CancellationToken.None, so the given token is only checked at the
        // guard. A failed InitializeAsync leaves the environment Unknown, and a failed AttachAsync
        // leaves _attached false.
        _environment = await Interop(() => _interop.InitializeAsync(CancellationToken.None), BonboardingBrowserEnvironment.Unknown);
        _attached = await Interop(async () => { await _interop.AttachAsync(Id, this); return true; }, false);
        if (Persists && !_recordGiven)
        {
            _record = await ReadRecordAsync();
        }
        // Migration also runs on a record handed over through UseStoredRecord.
        _record = BonboardingRecordMigration.Apply(Tour, _record, _logger);

        // CancelAsync or Dispose may have run during the awaits above; returning here keeps an
        // ended session from showing a step.
        if (IsFinished)
        {
            return;
        }

        // Resuming needs a record that is not closed. The stored step id is looked up first, then
        // the stored index, and the result is -1 when neither is valid.
        var resumeAt = options.Resume && _record is { IsClosed: false } record ? IndexOf(record.CurrentStepId, record.CurrentIndex) : -1;
        // An explicit step id wins, then an in-range index, then the resume point. An unknown step
        // id gives -1 and does not fall through to resuming, so the tour starts at step 0.
        var index = options.StartAtStepId is { } stepId ? IndexOf(stepId, -1)
            : options.StartAtIndex is { } at && at >= 0 && at < Tour.Steps.Count ? at
            : resumeAt;
        // It counts as a resume only when no explicit start was asked and the chosen step is the
        // stored one; this picks TourResumed and the Resume reason.
        var resumed = index >= 0 && index == resumeAt && options.StartAtStepId is null && options.StartAtIndex is null;

        if (_navigation is not null)
        {
            // Subscribed only once the start goes ahead; EndAsync and Dispose unsubscribe.
            _navigation.LocationChanged += OnLocationChanged;
        }
        // Paired with RestoreFocusAsync in EndAsync.
        await Interop(async () => { await _interop.CaptureFocusAsync(Id); return true; }, false);
        await PublishAsync(resumed ? BonboardingEventKind.TourResumed : BonboardingEventKind.TourStarted);
        // Math.Max turns a missing start (-1) into the first step.
        await ShowStepAsync(Math.Max(index, 0), resumed ? BonboardingStepChangeReason.Resume : BonboardingStepChangeReason.Start, 1);
    }

    private int IndexOf(string? stepId, int fallback)
    {
        // Looks the step up by id, then falls back to an in-range index, else -1. For example, a
        // stored id that was removed from a five-step tour, with a stored index of 2, resumes at
        // index 2.
        var found = stepId is null ? -1 : Tour.Steps.FindIndex(step => step.Id == stepId);
        return found >= 0 ? found : fallback >= 0 && fallback < Tour.Steps.Count ? fallback : -1;
    }

    /// <summary>
    /// On the last step, Next completes the tour instead of moving on; an inactive session ignores
    /// it, and the token is not used.
    /// </summary>
    public Task NextAsync(CancellationToken cancellationToken = default) =>
        !IsActive ? Task.CompletedTask
        : IsLastStep ? EndAsync(BonboardingTourEndReason.Completed)
        : ShowStepAsync(_index + 1, BonboardingStepChangeReason.Next, 1);

    /// <summary>
    /// Does nothing on the first step, so Previous never leaves the tour.
    /// </summary>
    public Task PreviousAsync(CancellationToken cancellationToken = default) =>
        !IsActive || IsFirstStep ? Task.CompletedTask : ShowStepAsync(_index - 1, BonboardingStepChangeReason.Previous, -1);

    public Task SkipAsync(CancellationToken cancellationToken = default) => EndAsync(BonboardingTourEndReason.Skipped);

    public Task DismissAsync(CancellationToken cancellationToken = default) => EndAsync(BonboardingTourEndReason.Dismissed);

    /// <summary>Ends the session without touching its record, whether it started or not.</summary>
    public Task CancelAsync(CancellationToken cancellationToken = default) => EndAsync(BonboardingTourEndReason.Cancelled);

    public async Task InvokeActionAsync(BonboardingStepAction action, CancellationToken cancellationToken = default)
    {
        // Add returns false for an action that is already running, so a double click runs its
        // handler only once.
        if (!IsActive || !_running.Add(action))
        {
            return;
        }

        try
        {
            // The step is captured before OnClick runs, because the handler may itself move the
            // tour.
            var step = CurrentStep;
            var context = new BonboardingStepContext(this, step, _index, _services, cancellationToken);
            await PublishAsync(BonboardingEventKind.ActionInvoked, step, action: action);
            if (action.OnClick is not null)
            {
                await action.OnClick(context);
            }

            // A handler reports a problem through the context's ValidationMessage. A set message
            // blocks the action's effect and is shown on the step; a null one clears any earlier
            // message.
            ValidationMessage = context.ValidationMessage;
            if (ValidationMessage is not null)
            {
                await PublishAsync(BonboardingEventKind.AdvanceBlocked, step, action: action);
                Raise(BonboardingTourSessionChange.Step);
                return;
            }

            switch (action.Effect)
            {
                case BonboardingStepActionEffect.Next: await NextAsync(); break;
                case BonboardingStepActionEffect.Previous: await PreviousAsync(); break;
                // A GoTo with an unknown target id does nothing. A known one jumps with direction
                // +1 when the target is at or after the current index, so a Skip behaviour there
                // keeps going forward.
                case BonboardingStepActionEffect.GoTo when IndexOf(action.TargetStepId, -1) is var target and >= 0:
                    await ShowStepAsync(target, BonboardingStepChangeReason.Jump, target >= _index ? 1 : -1);
                    break;
                case BonboardingStepActionEffect.Complete: await EndAsync(BonboardingTourEndReason.Completed); break;
                case BonboardingStepActionEffect.Skip: await EndAsync(BonboardingTourEndReason.Skipped); break;
                case BonboardingStepActionEffect.Dismiss: await EndAsync(BonboardingTourEndReason.Dismissed); break;
                case BonboardingStepActionEffect.Snooze:
                    // A snooze ends the tour with a wake-up time of now plus the action's
                    // duration, or plus the default when the action gives none.
                    await EndAsync(BonboardingTourEndReason.Snoozed, _time.GetUtcNow() + (action.SnoozeFor ?? BonboardingDefaults.SnoozeDuration));
                    break;
            }
        }
        finally
        {
            // Runs even when OnClick throws, so the action can be clicked again; the exception
            // still propagates.
            _running.Remove(action);
            Raise(BonboardingTourSessionChange.Step);
        }
    }

    /// <summary>Makes <paramref name="index"/> the current step and shows it once its route and target allow.</summary>
    private async Task ShowStepAsync(int index, BonboardingStepChangeReason reason, int direction)
    {
        if (IsFinished)
        {
            return;
        }

        // The new activation is claimed before the first await. A step change that starts while
        // LeaveStepAsync runs makes this call see the mismatch and stop.
        var activation = ++_activation;
        await LeaveStepAsync();
        if (activation != _activation)
        {
            return;
        }

        _index = index;
        _direction = direction;
        // Clears the previous step's measurement, placement, issue and validation so nothing of it
        // shows while the new step is being located.
        _geometry = null;
        Placement = null;
        TargetRect = null;
        TargetIssue = null;
        ValidationMessage = null;
        _hiddenWait = false;
        // Options resolve from the step, the tour, the global settings and the localized labels,
        // with reduced motion and right-to-left taken from the browser environment.
        CurrentOptions = BonboardingOptionResolver.Resolve(CurrentStep, Tour, _options, _localizer.GetLabels(Tour),
            _environment.ReducedMotion, _environment.RightToLeft ? BonboardingDirection.RightToLeft : null);
        // Saves the step as current and adds its id to the visited ids only once; visiting A, then
        // B, then A again leaves [A, B].
        await SaveAsync(record => record with
        {
            CurrentStepId = CurrentStep.Id,
            CurrentIndex = index,
            VisitedStepIds = record.VisitedStepIds.Contains(CurrentStep.Id) ? record.VisitedStepIds : [.. record.VisitedStepIds, CurrentStep.Id]
        });
        if (activation != _activation)
        {
            return;
        }

        // Off the step's route the session waits. _navigation cannot be null here, because
        // OnStepRoute returns true without a navigation manager. OnLocationChanged activates the
        // step once the visitor arrives.
        if (!OnStepRoute())
        {
            Status = BonboardingTourStatus.Waiting;
            WaitReason = BonboardingWaitReason.Route;
            Raise(BonboardingTourSessionChange.Step);
            if (_options.AutoNavigateToStepRoute)
            {
                _navigation!.NavigateTo(CurrentStep.Route!);
            }
            return;
        }

        Raise(BonboardingTourSessionChange.Step);
        await ActivateAsync(activation);
    }

    /// <summary>Whether the browser is on the current step's route (always, without a route or a navigation manager).</summary>
    private bool OnStepRoute() =>
        CurrentStep.Route is not { } route || _navigation is null
        || BonboardingRouteMatcher.Matches(route, _navigation.ToBaseRelativePath(_navigation.Uri))
        || BonboardingRouteMatcher.Matches(route, new Uri(_navigation.Uri).AbsolutePath);

    /// <summary>Asks the browser for the current step's target and applies what it found.</summary>
    private async Task ActivateAsync(long activation)
    {
        var step = CurrentStep;
        var options = CurrentOptions!;
        var behavior = options.MissingTarget;
        // Skip and Fail want an immediate answer, while every other behaviour asks the browser to
        // keep waiting. WaitTimeoutMs is capped at int.MaxValue so a huge timeout still fits the
        // cast.
        var payload = new BonboardingStepActivation
        {
            SessionId = Id,
            Target = BonboardingTargetDescriptor.From(step.Target),
            AdditionalTargets = [],
            WaitForTarget = behavior is not (BonboardingMissingTargetBehavior.Skip or BonboardingMissingTargetBehavior.Fail),
            WaitTimeoutMs = (int)Math.Min(int.MaxValue, options.WaitTimeout.TotalMilliseconds),
            Scroll = options.Scroll.ToString().ToLowerInvariant(),
            ScrollPadding = options.ScrollPadding,
            Interaction = options.Interaction switch
            {
                BonboardingInteractionMode.TargetOnly => "target-only",
                BonboardingInteractionMode.Free => "free",
                _ => "blocked"
            },
            CloseOnEscape = options.CloseOnEscape,
            KeyboardNavigation = options.KeyboardNavigation,
            TrapFocus = options.TrapFocus,
            AdvanceOn = step.AdvanceOn is { } trigger
                ? new BonboardingAdvanceTriggerDescriptor { EventName = trigger.EventName, Selector = trigger.Selector, MatchSelector = trigger.MatchSelector, DelayMs = trigger.DelayMs }
                : null!
        };

        // Resets to Running before asking, which clears a route wait left by OnLocationChanged.
        WaitReason = BonboardingWaitReason.None;
        Status = BonboardingTourStatus.Running;
        // A failed call gives Missing geometry, which then goes through the missing-target rules,
        // or is applied as-is for a step without a target.
        var geometry = await Interop(() => _interop.ActivateStepAsync(payload), BonboardingStepGeometry.Missing);
        // A newer step change, an end or a dispose during the call makes this answer stale.
        if (activation != _activation || IsFinished)
        {
            return;
        }

        // A measurement reported while this answer was on its way (the popover's, once rendered) is newer.
        _geometry = _geometry is { } newer && newer.Sequence > geometry.Sequence ? newer : geometry;
        geometry = _geometry;

        // A step without a target always takes the geometry, so its card can be centred.
        if (step.Target.IsNone || geometry.Found)
        {
            await ApplyGeometryAsync(geometry);
        }
        else
        {
            await ApplyMissingAsync(behavior, geometry.Issue, activation);
        }
    }

    /// <summary>Follows the step's rule for a target that is not there.</summary>
    private async Task ApplyMissingAsync(BonboardingMissingTargetBehavior behavior, BonboardingTargetIssue issue, long activation)
    {
        var step = CurrentStep;
        // The issue is stored before publishing, so listeners and the UI can see why the target is
        // missing.
        TargetIssue = issue;
        TargetRect = null;
        await PublishAsync(BonboardingEventKind.TargetMissing, step, issue: issue);
        if (activation != _activation || IsFinished)
        {
            return;
        }

        switch (behavior)
        {
            // Wait and Hide keep the step waiting with no placement, and Hide also marks it
            // hidden; a later geometry report with a found target resumes it in
            // ApplyGeometryAsync.
            case BonboardingMissingTargetBehavior.Wait:
            case BonboardingMissingTargetBehavior.Hide:
                Status = BonboardingTourStatus.Waiting;
                WaitReason = BonboardingWaitReason.Target;
                _hiddenWait = behavior == BonboardingMissingTargetBehavior.Hide;
                Placement = null;
                Raise(BonboardingTourSessionChange.Step);
                break;

            case BonboardingMissingTargetBehavior.Center:
            case BonboardingMissingTargetBehavior.Show:
                Status = BonboardingTourStatus.Running;
                WaitReason = BonboardingWaitReason.None;
                _hiddenWait = false;
                // Centring needs the popover's measured size; until the popover has rendered, the
                // placement stays null and a later geometry report fills it in.
                Placement = _geometry is { Popover.IsEmpty: false } geometry ? BonboardingPlacer.Center(geometry.Popover, geometry.Viewport) : null;
                Raise(BonboardingTourSessionChange.Step | BonboardingTourSessionChange.Geometry);
                await ShownAsync(activation);
                break;

            case BonboardingMissingTargetBehavior.Skip:
                await PublishAsync(BonboardingEventKind.StepSkipped, step, issue: issue);
                // Skip goes on in the direction of the last move. Moving forward onto a missing
                // step 4 of 5 gives next 5, which completes the tour; moving back onto a missing
                // step 0 gives next -1, so that step shows centred instead.
                var next = _index + _direction;
                if (next >= Tour.Steps.Count)
                {
                    await EndAsync(BonboardingTourEndReason.Completed);
                }
                else if (next < 0)
                {
                    await ApplyMissingAsync(BonboardingMissingTargetBehavior.Center, issue, activation);
                }
                else
                {
                    await ShowStepAsync(next, _direction > 0 ? BonboardingStepChangeReason.Next : BonboardingStepChangeReason.Previous, _direction);
                }
                break;

            // Fail, and any behaviour not listed, ends the tour as failed.
            default:
                await EndAsync(BonboardingTourEndReason.Failed);
                break;
        }
    }

    /// <summary>Takes a measurement: the target's box, the viewport and the popover's size.</summary>
    private async Task ApplyGeometryAsync(BonboardingStepGeometry geometry)
    {
        // Captures the activation so that a step change during the TargetResolved publish stops
        // this update.
        var activation = _activation;
        _geometry = geometry;
        var change = BonboardingTourSessionChange.Geometry;
        // Without a target, or when the report did not find it, the popover is centred; an empty
        // popover size means it has not been measured yet, so there is no placement.
        if (CurrentStep.Target.IsNone || !geometry.Found)
        {
            TargetRect = null;
            Placement = geometry.Popover.IsEmpty ? null : BonboardingPlacer.Center(geometry.Popover, geometry.Viewport);
        }
        else
        {
            // A target that appears after a wait or an issue resumes the step and publishes
            // TargetResolved once; later reports skip this branch because the step is running and
            // the issue is None.
            if (IsWaiting || TargetIssue is not (null or BonboardingTargetIssue.None))
            {
                Status = BonboardingTourStatus.Running;
                WaitReason = BonboardingWaitReason.None;
                _hiddenWait = false;
                change |= BonboardingTourSessionChange.Step;
                await PublishAsync(BonboardingEventKind.TargetResolved, CurrentStep);
                if (activation != _activation || IsFinished)
                {
                    return;
                }
            }
            TargetIssue = BonboardingTargetIssue.None;
            TargetRect = geometry.Target;
            Placement = geometry.Popover.IsEmpty ? null : BonboardingPlacer.Place(geometry.Target, geometry.Popover, geometry.Viewport, CurrentOptions!);
        }

        Raise(change);
        // Placement can change on every report, but ShownAsync announces the step only once per
        // activation.
        await ShownAsync(activation);
    }

    /// <summary>Announces the current step the first time it is visible after each activation.</summary>
    private async Task ShownAsync(long activation)
    {
        // A waiting step is not visible yet, and each activation is announced only once.
        if (_shownActivation == activation || IsWaiting)
        {
            return;
        }

        _shownActivation = activation;
        // The start of the display time that LeaveStepAsync reports.
        _stepShownAt = _time.GetUtcNow();
        var step = CurrentStep;
        await PublishAsync(BonboardingEventKind.StepShown, step);
        // OnShown is skipped if publishing moved or ended the tour; any exception it throws, other
        // than a cancellation, is logged, not thrown.
        if (step.OnShown is { } onShown && activation == _activation && !IsFinished)
        {
            try
            {
                await onShown(new BonboardingStepContext(this, step, _index, _services));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "OnShown of step {StepId} in tour {TourId} threw.", step.Id, Tour.Id);
            }
        }
    }

    /// <summary>Lets go of the current step in the browser and reports how long it was shown.</summary>
    private async Task LeaveStepAsync()
    {
        if (_index < 0)
        {
            return;
        }

        await Interop(async () => { await _interop.DeactivateStepAsync(Id); return true; }, false);
        // StepLeft is published only for a step that was shown, with its display time; resetting
        // to 0 keeps it from being reported twice.
        if (_shownActivation != 0)
        {
            await PublishAsync(BonboardingEventKind.StepLeft, CurrentStep, duration: _time.GetUtcNow() - _stepShownAt);
            _shownActivation = 0;
        }
    }

    private async Task EndAsync(BonboardingTourEndReason reason, DateTimeOffset? snoozedUntil = null)
    {
        // A session ends only once: the first reason wins, and later calls return here.
        if (IsFinished)
        {
            return;
        }

        // A session ended while still Idle, for example by CancelAsync before StartAsync, touches
        // neither the browser step nor the record.
        var started = Status != BonboardingTourStatus.Idle;
        // Read before anything changes, so RestoreFocus follows the last step's setting; with no
        // resolved options, focus is restored.
        var options = CurrentOptions;
        // The end reason is set and the activation bumped before the first await, so IsFinished is
        // true at once and pending step work is already stale.
        EndReason = reason;
        ++_activation;
        Status = reason switch
        {
            BonboardingTourEndReason.Completed => BonboardingTourStatus.Completed,
            BonboardingTourEndReason.Skipped => BonboardingTourStatus.Skipped,
            BonboardingTourEndReason.Dismissed => BonboardingTourStatus.Dismissed,
            BonboardingTourEndReason.Failed => BonboardingTourStatus.Failed,
            BonboardingTourEndReason.Snoozed => BonboardingTourStatus.Snoozed,
            _ => BonboardingTourStatus.Cancelled
        };
        if (_navigation is not null)
        {
            _navigation.LocationChanged -= OnLocationChanged;
        }

        if (started)
        {
            await LeaveStepAsync();
            if (options?.RestoreFocus != false)
            {
                await Interop(async () => { await _interop.RestoreFocusAsync(Id); return true; }, false);
            }

            var now = _time.GetUtcNow();
            // Completed marks the record completed, Skipped and Dismissed mark it dismissed, and
            // Snoozed stores the wake-up time; Failed and Cancelled leave it as it is.
            switch (reason)
            {
                case BonboardingTourEndReason.Completed:
                    await SaveAsync(record => record with { Completed = true, CompletedAt = now });
                    break;
                case BonboardingTourEndReason.Skipped or BonboardingTourEndReason.Dismissed:
                    await SaveAsync(record => record with { Dismissed = true });
                    break;
                case BonboardingTourEndReason.Snoozed:
                    await SaveAsync(record => record with { SnoozedUntil = snoozedUntil });
                    break;
            }
        }
        await DetachAsync();

        // The closing event carries the current step when one was chosen, or none for a tour that
        // never showed a step.
        await PublishAsync(reason switch
        {
            BonboardingTourEndReason.Completed => BonboardingEventKind.TourCompleted,
            BonboardingTourEndReason.Skipped => BonboardingEventKind.TourSkipped,
            BonboardingTourEndReason.Dismissed => BonboardingEventKind.TourDismissed,
            BonboardingTourEndReason.Failed => BonboardingEventKind.TourFailed,
            BonboardingTourEndReason.Snoozed => BonboardingEventKind.TourSnoozed,
            _ => BonboardingEventKind.TourCancelled
        }, _index >= 0 ? CurrentStep : null, reason: reason);
        Raise(BonboardingTourSessionChange.Ended);
    }

    private async Task DetachAsync()
    {
        if (_attached)
        {
            // Cleared before the await, so a second caller does not detach again.
            _attached = false;
            await Interop(async () => { await _interop.DetachAsync(Id); return true; }, false);
        }
    }

    /// <summary>Follows the visitor between routes: away from the step's route the tour hides, back on it the step shows again.</summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        if (!IsActive || _index < 0)
        {
            return;
        }

        // Only a route change acts here. Coming back to the route while waiting for it reactivates
        // the step under a new activation; leaving it starts a route wait and releases the browser
        // step. Moving between two pages off the route does nothing.
        var onRoute = OnStepRoute();
        if (onRoute && WaitReason == BonboardingWaitReason.Route)
        {
            // The handler is synchronous, so the task runs unawaited and Guard logs any exception
            // instead of losing it.
            _ = Guard(ActivateAsync(++_activation));
        }
        else if (!onRoute && WaitReason != BonboardingWaitReason.Route)
        {
            // The bump makes any pending activation or geometry work for this step stale.
            ++_activation;
            Status = BonboardingTourStatus.Waiting;
            WaitReason = BonboardingWaitReason.Route;
            Placement = null;
            TargetRect = null;
            _ = Guard(LeaveStepAsync());
            Raise(BonboardingTourSessionChange.Step);
        }
    }

    private async Task Guard(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Tour {TourId} could not follow a route change.", Tour.Id);
        }
    }

    public async Task SetPopoverElementAsync(ElementReference? popover)
    {
        if (!IsFinished)
        {
            // TrapFocus defaults to true when no step options have been resolved yet.
            await Interop(async () => { await _interop.SetPopoverAsync(Id, popover, CurrentOptions?.TrapFocus ?? true); return true; }, false);
        }
    }

    public async Task FocusPopoverAsync()
    {
        if (IsActive && CurrentOptions is { AutoFocus: true })
        {
            await Interop(async () => { await _interop.FocusPopoverAsync(Id); return true; }, false);
        }
    }

    /// <summary>
    /// An overlay click dismisses the tour only when the current step allows it.
    /// </summary>
    public ValueTask OnOverlayClickAsync() =>
        CurrentOptions is { CloseOnOverlayClick: true } ? new ValueTask(DismissAsync()) : ValueTask.CompletedTask;

    public async ValueTask OnGeometryChangedAsync(BonboardingStepGeometry geometry)
    {
        // Reports that arrive while the session waits for a route are ignored, because the step is
        // not active in the browser then.
        if (IsActive && _index >= 0 && WaitReason != BonboardingWaitReason.Route)
        {
            await ApplyGeometryAsync(geometry);
        }
    }

    public async ValueTask OnTargetLostAsync(BonboardingTargetIssue issue)
    {
        if (IsActive && _index >= 0 && WaitReason != BonboardingWaitReason.Route)
        {
            // A lost target follows the same rules as a target never found, under the current
            // activation.
            await ApplyMissingAsync(CurrentOptions!.MissingTarget, issue, _activation);
        }
    }

    public async ValueTask OnWaitTimedOutAsync(BonboardingTargetIssue issue)
    {
        // Only a step still waiting acts on its timeout; a centred step keeps showing.
        if (IsWaiting && WaitReason == BonboardingWaitReason.Target)
        {
            // Wait or Hide as the timeout behaviour keeps waiting; any other behaviour applies as
            // for a missing target, so Center shows the card centred.
            var behavior = CurrentOptions!.WaitTimeoutBehavior;
            if (behavior is not (BonboardingMissingTargetBehavior.Wait or BonboardingMissingTargetBehavior.Hide))
            {
                await ApplyMissingAsync(behavior, issue, _activation);
            }
        }
    }

    public async ValueTask OnKeyAsync(string key, bool shift)
    {
        var options = CurrentOptions;
        if (!IsActive || options is null)
        {
            return;
        }

        // In right-to-left text ArrowRight goes back and ArrowLeft goes forward, following the
        // reading direction.
        var rtl = options.RightToLeft;
        switch (key)
        {
            case "Escape" when options.CloseOnEscape:
                await DismissAsync();
                break;
            case "ArrowRight" when options.KeyboardNavigation:
                await (rtl ? PreviousAsync() : NextAsync());
                break;
            case "ArrowLeft" when options.KeyboardNavigation:
                await (rtl ? NextAsync() : PreviousAsync());
                break;
        }
    }

    /// <summary>
    /// An advance trigger acts like Next, so on the last step it completes the tour.
    /// </summary>
    public async ValueTask OnAdvanceTriggeredAsync() => await NextAsync();

    /// <summary>Updates the stored record, when this tour persists; a failing store is logged, not thrown.</summary>
    private async Task SaveAsync(Func<BonboardingRecord, BonboardingRecord> change)
    {
        if (!Persists)
        {
            return;
        }

        // Starts from a new record with this tour's id and version when none is held, applies the
        // change and stamps UpdatedAt. The held record is replaced before the write, so later
        // changes build on it even if the write fails.
        var record = change(_record ?? new BonboardingRecord { TourId = Tour.Id, Version = Tour.Version }) with { UpdatedAt = _time.GetUtcNow() };
        _record = record;
        try
        {
            // Only transient failures are caught; any other exception propagates to the caller.
            await _store.SetAsync(record);
        }
        catch (Exception exception) when (BonboardingInteropFailure.IsTransient(exception))
        {
            _logger.Log(BonboardingInteropFailure.LevelFor(exception), exception, "Tour {TourId} could not save its record.", Tour.Id);
        }
    }

    /// <summary>
    /// A transient read failure counts as no record, so the tour starts as for a new visitor.
    /// </summary>
    private async Task<BonboardingRecord?> ReadRecordAsync()
    {
        try
        {
            return await _store.GetAsync(Tour.Id);
        }
        catch (Exception exception) when (BonboardingInteropFailure.IsTransient(exception))
        {
            _logger.Log(BonboardingInteropFailure.LevelFor(exception), exception, "Tour {TourId} could not read its record.", Tour.Id);
            return null;
        }
    }

    /// <summary>Runs a browser call on a best-effort basis: a transient failure gives <paramref name="fallback"/>.</summary>
    private async Task<T> Interop<T>(Func<ValueTask<T>> call, T fallback)
    {
        // Exceptions that are not transient still propagate.
        try
        {
            return await call();
        }
        catch (Exception exception) when (BonboardingInteropFailure.IsTransient(exception))
        {
            _logger.Log(BonboardingInteropFailure.LevelFor(exception), exception, "A browser call of tour {TourId} failed.", Tour.Id);
            return fallback;
        }
    }

    /// <summary>
    /// StepIndex is the current index when a step is given, else -1; the timestamp comes from the
    /// injected TimeProvider.
    /// </summary>
    private ValueTask PublishAsync(BonboardingEventKind kind, BonboardingStepDefinition? step = null, TimeSpan? duration = null,
        BonboardingTargetIssue? issue = null, BonboardingStepAction? action = null, BonboardingTourEndReason? reason = null) =>
        _publish(new BonboardingEvent
        {
            Kind = kind,
            Session = this,
            Step = step,
            StepIndex = step is null ? -1 : _index,
            Duration = duration,
            TargetIssue = issue,
            IsPreview = IsPreview,
            Action = action!,
            Reason = reason,
            Timestamp = _time.GetUtcNow()
        });

    /// <summary>
    /// A throwing Changed handler is logged, so it cannot break the tour's flow.
    /// </summary>
    private void Raise(BonboardingTourSessionChange change)
    {
        try
        {
            Changed?.Invoke(this, new BonboardingTourSessionChangedEventArgs(change));
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A Changed handler of tour {TourId} threw.", Tour.Id);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Dispose runs first, so the session is finished before the awaited detach, which is tried
        // whether or not attaching succeeded.
        Dispose();
        await Interop(async () => { await _interop.DetachAsync(Id); return true; }, false);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Disposal does not end the tour or publish an event; it only marks the session finished,
        // makes pending work stale and unsubscribes from navigation.
        ++_activation;
        if (_navigation is not null)
        {
            _navigation.LocationChanged -= OnLocationChanged;
        }
    }
}
