using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Bit.Bonboarding;

/// <summary>
/// Starts, queues, and stops onboarding tours for one scope, and keeps running tours in step with
/// records changed in the store.
/// </summary>
internal sealed class BonboardingService : IBonboardingService, IDisposable, IAsyncDisposable
{
    private const string ChecklistTourPrefix = "checklist:";

    private readonly BonboardingOptions _options;
    private readonly IBonboardingInterop _interop;
    private readonly IBonboardingStore _store;
    private readonly IBonboardingLocalizer _localizer;
    private readonly NavigationManager? _navigation;
    private readonly IServiceProvider _services;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<BonboardingService> _logger;
    private readonly IReadOnlyList<IBonboardingObserver> _observers;
    private readonly BonboardingGuidanceRegistry _guidance;
    private readonly TimeProvider _time;

    private readonly object _sync = new();
    private readonly Dictionary<string, BonboardingTourDefinition> _registered = new(StringComparer.Ordinal);
    private readonly List<BonboardingTourSession> _sessions = [];
    private readonly List<QueuedStart> _queue = [];
    private readonly HashSet<BonboardingTourSession> _away = [];
    private readonly BonboardingInMemoryStore _transientChecklists = new();
    private readonly SemaphoreSlim _checklistGate = new(1, 1);
    private long _queueSequence;
    private bool _disposed;

    public BonboardingService(
        IOptions<BonboardingOptions> options,
        IBonboardingInterop interop,
        IBonboardingStore store,
        IBonboardingLocalizer localizer,
        IServiceProvider services,
        ILoggerFactory loggerFactory,
        IEnumerable<IBonboardingObserver> observers,
        BonboardingGuidanceRegistry guidance,
        NavigationManager? navigation = null,
        TimeProvider? time = null)
    {
        _options = options.Value;
        _interop = interop;
        _store = store;
        _localizer = localizer;
        _services = services;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<BonboardingService>();
        _observers = [.. observers];
        _guidance = guidance;
        _navigation = navigation;
        _time = time ?? TimeProvider.System;

        if (_store is IBonboardingStoreEvents events)
        {
            events.Changed += OnStoreChanged;
        }
    }

    /// <summary>
    /// Runs when the store reports a changed record.
    ///
    /// A tour record may stop running copies of that tour; every change is passed on to the
    /// components that read onboarding records.
    /// </summary>
    private void OnStoreChanged(object? sender, BonboardingStoreChangedEventArgs e)
    {
        // A store change can arrive after disposal; the handlers and sessions it would touch are
        // already cleared or disposed, so it is dropped here.
        if (_disposed)
        {
            return;
        }

        var key = e.TourId;

        // Checklist records belong to no tour, so they stop nothing; the change still reaches the
        // components that read them.
        if (key is null || !key.StartsWith(ChecklistTourPrefix, StringComparison.Ordinal))
        {
            // Fire-and-forget: the store event is synchronous, and the reconcile reads records
            // asynchronously and catches and logs its own failures, so nothing escapes to the
            // raiser.
            _ = StopToursFinishedElsewhereAsync(key);
        }

        RaiseRecordChanged(key);
    }

    /// <summary>
    /// Tells every component computing from onboarding state that one tour or checklist changed.
    ///
    /// A checklist key raises that checklist; a tour key raises the checklists holding that tour;
    /// a missing key raises every checklist.
    /// </summary>
    private void RaiseRecordChanged(string? key)
    {
        // A checklist key yields just its id after the prefix, e.g. "checklist:setup" gives
        // "setup"; otherwise every registered checklist holding the tour is raised, and a null key
        // matches all of them.
        var checklistIds = key is not null && key.StartsWith(ChecklistTourPrefix, StringComparison.Ordinal)
            ? [key[ChecklistTourPrefix.Length..]]
            : _guidance.Checklists
                .Where(checklist => key is null || checklist.Items.Exists(
                    item => (item.Tour?.Id ?? item.TourId) == key))
                .Select(checklist => checklist.Id)
                .Distinct()
                .ToArray();

        foreach (var checklistId in checklistIds)
        {
            RaiseChecklistChanged(checklistId);
        }

        // Record handlers run after the checklist handlers, and a throwing one is logged so it
        // cannot stop the store event.
        try
        {
            _guidance.RaiseRecordsChanged();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "An onboarding record change handler threw.");
        }
    }

    /// <summary>
    /// Stops running tours whose stored record was dismissed, snoozed, or completed after the
    /// session started, outside the session itself.
    /// </summary>
    private async Task StopToursFinishedElsewhereAsync(string? tourId)
    {
        try
        {
            BonboardingTourSession[] sessions;
            lock (_sync)
            {
                // The list is copied under the lock because cancelling a session ends it and
                // removes it from _sessions while this loop still runs. Previews are never stopped
                // by stored state.
                sessions = _sessions.Where(
                        session => session.IsLive && !session.IsPreview
                            && (tourId is null || session.Tour.Id == tourId))
                    .ToArray();
            }

            foreach (var session in sessions)
            {
                var tour = session.Tour;
                var record = BonboardingRecordMigration.Apply(tour,
                    await ReadRecordAsync(session.Tour.Id, CancellationToken.None), _logger);

                // A completion only stops a session when it is newer than that session's start, so
                // a tour replayed after an earlier completion keeps running; dismissal and a
                // current snooze stop it whatever their time.
                if (record is not null
                    && (record.Dismissed || record.IsSnoozedAt(_time.GetUtcNow())
                        || (record.Completed && record.CompletedAt > session.StartedAt)))
                {
                    await session.CancelAsync(CancellationToken.None);
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "BonboardingService could not reconcile a tour with a change made elsewhere.");
        }
    }

    public IBonboardingTourSession? Active { get; private set; }

    public event EventHandler? SessionsChanged;

    /// <summary>True when options let a start bypass due and remembered states.</summary>
    private static bool Bypasses(BonboardingStartOptions options) => options.Force || options.Preview;

    /// <summary>True when the stored record, once migrated, is snoozed right now.</summary>
    private bool IsSnoozed(BonboardingTourDefinition tour, BonboardingRecord? stored)
    {
        var record = BonboardingRecordMigration.Apply(tour, stored, _logger);

        return record is not null && record.IsSnoozedAt(_time.GetUtcNow());
    }

    /// <summary>
    /// Asks the tour's own condition whether it may start.
    ///
    /// An automatic start treats a throwing condition as a no; a manual start lets it throw.
    /// </summary>
    private async ValueTask<bool> CanStartAsync(BonboardingTourDefinition tour, bool automatic)
    {
        // A manual start passes the condition's exception to the caller. Callers reach this only
        // when CanStart is set, hence the null-forgiving call.
        if (!automatic)
        {
            return await tour.CanStart!(new BonboardingTourContext(tour, _services));
        }

        try
        {
            return await tour.CanStart!(new BonboardingTourContext(tour, _services));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception,
                "CanStart threw for tour {TourId}; the automatic start is held back.", tour.Id);

            return false;
        }
    }

    /// <summary>
    /// Asks the application whether auto start is allowed right now, treating a throwing guard as
    /// a no.
    /// </summary>
    private async ValueTask<bool> AllowsAutoStartAsync(BonboardingTourDefinition tour)
    {
        // With no application guard, every automatic start is allowed.
        var guard = _options.CanAutoStart;
        if (guard is null)
        {
            return true;
        }

        try
        {
            return await guard(new BonboardingTourContext(tour, _services));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception,
                "BonboardingOptions.CanAutoStart threw for tour {TourId}; the tour is held back.",
                tour.Id);

            return false;
        }
    }

    private void ThrowIfUnstartable(BonboardingTourDefinition tour)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A tour without steps is refused before validation, so the session never sees an empty
        // step list.
        if (tour.Steps.Count == 0)
        {
            throw new BonboardingException($"Tour '{tour.Id}' has no steps.")
            {
                TourId = tour.Id
            };
        }

        ThrowIfInvalid(tour);
    }

    /// <summary>
    /// Starts a tour, skips it, or queues it when another tour is running, as the options say.
    /// A running session of the same tour is cancelled before the new one starts.
    /// </summary>
    private async Task<IBonboardingTourSession> StartCoreAsync(
        BonboardingTourDefinition tour,
        BonboardingStartOptions startOptions,
        bool once,
        StrongBox<BonboardingRecord?>? stored,
        CancellationToken cancellationToken)
    {
        // The session is built before the lock so that no construction work runs while _sync is
        // held.
        var session = new BonboardingTourSession(
            tour, _options, _interop, _store, _localizer, _navigation, _services,
            _loggerFactory.CreateLogger<BonboardingTourSession>(), PublishAsync, _time)
        {
            IsPreview = startOptions.Preview
        };

        var queued = false;
        BonboardingTourSession[] singleRunSessions = [];

        lock (_sync)
        {
            // Exclusivity is scoped to the service: another service holds its own sessions and never
            // competes with this one.
            var busy = startOptions.StopOthers && _sessions.Any(
                session => !session.IsFinished && !IsQueued(session) && !session.IsAway
                           && session.Tour.Id != tour.Id);

            if (busy && startOptions.WhenBusy == BonboardingBusyBehavior.Skip)
            {
                // A skipped start returns null through a non-nullable type; StartOnceAsync's
                // nullable result is how callers see it.
                return null!;
            }

            // Sessions that are away or still waiting in the queue do not count as busy.
            queued = busy && startOptions.WhenBusy == BonboardingBusyBehavior.Queue;

            // When queued, only earlier queued copies of the same tour are replaced, so the
            // running tour is left alone. Otherwise StopOthers cancels every unfinished session,
            // and without it only copies of this tour are cancelled.
            singleRunSessions = _sessions.Where(session =>
                    !session.IsFinished && (queued
                        ? session.Tour.Id == tour.Id && IsQueued(session)
                        : startOptions.StopOthers || session.Tour.Id == tour.Id))
                .ToArray();

            // A record read by the caller is reused only when this start runs now and replaces no
            // copy of the tour; a queued start re-reads it when its turn comes, and a replaced
            // copy may have changed it.
            if (stored is not null && !queued && !singleRunSessions.Any(session => session.Tour.Id == tour.Id))
            {
                session.UseStoredRecord(stored.Value);
            }

            session.Changed += OnSessionChanged;
            _sessions.Add(session);

            if (queued)
            {
                // The sequence breaks ties between equal priorities, so equal tours run in the
                // order they were asked for.
                _queue.Add(new QueuedStart(session, startOptions, once, ++_queueSequence));
            }
            else
            {
            Active = session;
            }
        }

        RaiseSessionsChanged();

        // Cancelling happens outside the lock because it ends sessions, which raises
        // OnSessionChanged and takes _sync again.
        foreach (var running in singleRunSessions)
        {
            await running.CancelAsync(CancellationToken.None);
        }

        if (queued)
        {
            await PublishAsync(new BonboardingEvent
            {
                Kind = BonboardingEventKind.TourQueued,
                Session = session,
                IsPreview = session.IsPreview,
                Timestamp = _time.GetUtcNow()
            });

            // The queue is tried at once, since the busy tour may have ended between the check and
            // now.
            StartNextQueued();

            return session;
        }

        await session.StartAsync(startOptions, cancellationToken);

        // A session that declined to start is cancelled, so it does not hold the active slot.
        if (session.Status == BonboardingTourStatus.Idle)
        {
            await session.CancelAsync(CancellationToken.None);

            // A start cancelled by the caller surfaces as an exception only after the session is
            // cleaned up.
            cancellationToken.ThrowIfCancellationRequested();
        }

        return session;
    }

    /// <summary>True while the session still waits in this service's queue.</summary>
    private bool IsQueued(BonboardingTourSession session) =>
        _queue.Exists(entry => ReferenceEquals(entry.Session, session));

    /// <summary>
    /// Starts the waiting tour with the highest priority once nothing else runs, keeping the rest
    /// waiting.
    /// </summary>
    private void StartNextQueued()
    {
        QueuedStart? entry;

        lock (_sync)
        {
            // Nothing is taken from the queue while an unqueued session is unfinished, away ones
            // included, or after disposal.
            if (_disposed
                || _sessions.Any(session => !session.IsFinished && !IsQueued(session)))
            {
                return;
            }

            // The highest Priority wins; among equal priorities the lowest Sequence, the oldest
            // request, goes first.
            entry = _queue.OrderByDescending(entry => entry.Session.Tour.Priority)
                .ThenBy(entry => entry.Sequence)
                .FirstOrDefault();

            if (entry is null)
            {
                return;
            }

            _queue.Remove(entry);
            Active = entry.Session;
        }

        RaiseSessionsChanged();

        // Fire-and-forget: RunQueuedAsync catches everything and cancels the session itself on
        // failure.
        _ = RunQueuedAsync(entry);
    }

    /// <summary>
    /// Re-reads the remembered answer for a tour leaving the queue, and starts it only when it is
    /// still wanted: a one-shot tour the visitor already finished, or a tour whose asking rules say
    /// no, is cancelled rather than played to them.
    /// </summary>
    private async Task RunQueuedAsync(QueuedStart entry)
    {
        var tour = entry.Session.Tour;

        try
        {
            var bypasses = Bypasses(entry.Options);
            // A one-shot entry is automatic even when its options say otherwise, so it gets the
            // same snooze, condition and guard checks.
            var automatic = entry.Once || entry.Options.Automatic;
            // Bypassing starts and manual starts never read the store; their record stays null.
            var stored = !bypasses && automatic
                ? await ReadRecordAsync(tour.Id, CancellationToken.None)
                : null;

            // Bypass skips everything. Otherwise the tour must be due (one-shot) or, when
            // automatic, not snoozed; then its own condition, which may throw into the catch
            // below; then, for automatic starts, the application guard.
            var stillWanted = bypasses
                || (entry.Once ? IsDueOnce(tour, stored) : !entry.Options.Automatic || !IsSnoozed(tour, stored))
                && (tour.CanStart is null || await tour.CanStart(new BonboardingTourContext(tour, _services)))
                && (!automatic || await AllowsAutoStartAsync(tour));

            if (!stillWanted)
            {
                // Cancelling ends the session, whose Ended change starts the next waiting tour.
                await entry.Session.CancelAsync(CancellationToken.None);

                return;
            }

            if (!bypasses && automatic)
            {
                entry.Session.UseStoredRecord(stored);
            }

            await entry.Session.StartAsync(entry.Options, CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "BonboardingService could not start the queued tour {TourId}.", tour.Id);

            await entry.Session.CancelAsync(CancellationToken.None);
        }
    }

    /// <summary>True when a one-shot tour should get its turn now.</summary>
    private bool IsDueOnce(BonboardingTourDefinition tour, BonboardingRecord? stored)
    {
        var record = BonboardingRecordMigration.Apply(tour, stored, _logger);

        // No record means a fresh visitor and the tour is due; otherwise it must be neither closed
        // nor snoozed right now.
        return record is null || (!record.IsClosed && !record.IsSnoozedAt(_time.GetUtcNow()));
    }

    /// <summary>
    /// Logs every validation warning and throws for errors.
    ///
    /// <see cref="BonboardingException.StepId"/> names the step of the first error.
    /// </summary>
    private void ThrowIfInvalid(BonboardingTourDefinition tour)
    {
        var issues = tour.Validate();

        if (issues.Count == 0)
        {
            return;
        }

        // Warnings never block a start; only errors below throw.
        foreach (var warning in issues.Where(issue => issue.Severity == BonboardingValidationSeverity.Warning))
        {
            _logger.LogWarning(
                "BonboardingService tour {TourId}: {Problem} ({Code})", tour.Id, warning.Message, warning.Code);
        }

        var errors = issues.Where(issue => issue.Severity == BonboardingValidationSeverity.Error).ToArray();

        if (errors.Length == 0)
        {
            return;
        }

        // Each error gets its own line, e.g. two errors give the header followed by "\r\n- first"
        // and "\r\n- second".
        var summary = $"Tour '{tour.Id}' is not valid:" + string.Concat(errors.Select(
            error => "\r\n" + "- " + error.Message));

        _logger.LogError("BonboardingService refused to start an invalid tour. {Problems}", summary);

        throw new BonboardingException(summary)
        {
            TourId = tour.Id,
            StepId = errors[0].StepId
        };
    }

    /// <summary>Notifies checklist components that a checklist changed.</summary>
    private void RaiseChecklistChanged(string checklistId)
    {
        try
        {
            _guidance.RaiseChecklistChanged(checklistId);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A checklist change handler threw.");
        }
    }

    public async Task<IBonboardingTourSession?> StartOnceAsync(
        BonboardingTourDefinition tour,
        BonboardingStartOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tour);
        ThrowIfUnstartable(tour);

        var startOptions = options ?? new BonboardingStartOptions();

        StrongBox<BonboardingRecord?>? stored = null;

        // Force and Preview skip the record, the condition and the guard, so such a tour runs even
        // when finished or snoozed.
        if (!Bypasses(startOptions))
        {
            // A decision is made from the whole record: a tour can be finished and snoozed at the
            // same time.
            stored = new StrongBox<BonboardingRecord?>(await ReadRecordAsync(tour.Id, cancellationToken));

            if (!IsDueOnce(tour, stored.Value))
            {
                return null;
            }

            // The application can hold a due tour back: signed in but not yet set up, a banner open,
            // anything a condition can ask.
            if (tour.CanStart is not null && !await CanStartAsync(tour, automatic: true))
            {
                return null;
            }

            if (!await AllowsAutoStartAsync(tour))
            {
                return null;
            }
        }

        return await StartCoreAsync(tour, startOptions, once: true, stored, cancellationToken);
    }

    /// <summary>
    /// Finds the latest unfinished session of a tour in this service.
    /// </summary>
    public IBonboardingTourSession? FindSession(string tourId)
    {
        lock (_sync)
        {
            return _sessions.LastOrDefault(s => s.Tour.Id == tourId && !s.IsFinished);
        }
    }

    /// <summary>
    /// Reads the stored record, treating an unreadable store as no record.
    ///
    /// The whole point of checking a tour is deciding whether to show it, so a failed read here must
    /// degrade to "show it", exactly as a fresh visitor gets, rather than to silence.
    /// </summary>
    private async Task<BonboardingRecord?> ReadRecordAsync(string tourId, CancellationToken cancellationToken)
    {
        try
        {
            return await _store.GetAsync(tourId, cancellationToken);
        }
        // Only a transient failure is treated as "show the tour instead". An unexpected failure from
        // the application's own store is a bug there, and it must not be disguised as a fresh start.
        catch (Exception exception) when (BonboardingInteropFailure.IsTransient(exception))
        {
            // The log level follows the failure kind, so expected interop failures do not log as
            // errors.
            _logger.Log(BonboardingInteropFailure.LevelFor(exception), exception,
                "BonboardingService could not read the record for tour {TourId}.", tourId);

            return null;
        }
    }

    private async ValueTask PublishAsync(BonboardingEvent onboardingEvent)
    {
        try
        {
            // EventRaised handlers run first and synchronously; a throwing one does not stop the
            // observers, and each observer is isolated the same way.
            EventRaised?.Invoke(this, onboardingEvent);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "An onboarding event handler threw.");
        }

        foreach (var observer in _observers)
        {
            try
            {
                await observer.OnEventAsync(onboardingEvent);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception,
                    "BonboardingService observer {Observer} threw.", observer.GetType().Name);
            }
        }
    }

    private void OnSessionChanged(object? sender, BonboardingTourSessionChangedEventArgs e)
    {
        // Until a session ends, only its away state is tracked; geometry changes are ignored.
        if (!e.Change.HasFlag(BonboardingTourSessionChange.Ended))
        {
            // Geometry-only changes are skipped because they cannot change the away state and
            // would raise SessionsChanged needlessly.
            if (e.Change != BonboardingTourSessionChange.Geometry
                && sender is BonboardingTourSession sessionNow)
            {
                TrackAway(sessionNow);
            }

            return;
        }

        // An ended session leaves the service, together with its queue entry and away state.
        var ended = sender as BonboardingTourSession;

        if (ended is not null)
        {
            // Unsubscribing first keeps a late change from the ended session from calling
            // TrackAway and re-adding it to _away.
            ended.Changed -= OnSessionChanged;

            lock (_sync)
            {
                _sessions.Remove(ended);
                _queue.RemoveAll(entry => ReferenceEquals(entry.Session, ended));
                _away.Remove(ended);
            }
        }

        lock (_sync)
        {
            // The active slot passes to the first still-active session, or to null when none is
            // left.
            if (ReferenceEquals(Active, sender))
            {
            Active = _sessions.FirstOrDefault(s => s.IsActive);
            }
        }

        RaiseSessionsChanged();

        // A queued tour takes over once nothing else runs.
        StartNextQueued();
    }

    /// <summary>Records whether the session is away, and fires <see cref="SessionsChanged"/> when that changes.</summary>
    private void TrackAway(BonboardingTourSession session)
    {
        bool changed;

        lock (_sync)
        {
            // HashSet Add and Remove report whether membership changed, so repeated reports of the
            // same state raise nothing.
            changed = session.IsAway ? _away.Add(session) : _away.Remove(session);
        }

        if (changed)
        {
            RaiseSessionsChanged();
        }
    }

    private void RaiseSessionsChanged()
    {
        try
        {
            SessionsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "An onboarding SessionsChanged handler threw.");
        }
    }

    public event EventHandler<BonboardingEvent>? EventRaised;

    /// <summary>
    /// Disposes this service's tours and stops listening to the store.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the sessions are disposed so that store changes and queue starts
        // arriving meanwhile are ignored.
        _disposed = true;

        // Handlers are removed before disposal so that ending sessions do not re-enter the cleared
        // lists or start queued tours.
        foreach (var session in TakeSessions())
        {
            session.Changed -= OnSessionChanged;
            await session.DisposeAsync();
        }

        Cleanup();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        foreach (var session in TakeSessions())
        {
            session.Changed -= OnSessionChanged;
            session.Dispose();
        }

        Cleanup();
    }

    private BonboardingTourSession[] TakeSessions()
    {
        lock (_sync)
        {
            // Sessions are taken and every list cleared under one lock, then disposed outside it,
            // since disposal can raise events.
            var sessions = _sessions.ToArray();
            _sessions.Clear();
            _queue.Clear();
            _away.Clear();

            return sessions;
        }
    }

    private void Cleanup()
    {
        Active = null;

        if (_store is IBonboardingStoreEvents events)
        {
            events.Changed -= OnStoreChanged;
        }
    }

    /// <summary>
    /// A session this service started and is holding back for its own turn.
    /// </summary>
    /// <remarks>
    /// The options and the one-shot decision are kept here because the remembered state is re-read
    /// when the tour's turn comes, not when it was asked for.
    /// </remarks>
    private sealed record QueuedStart(
        BonboardingTourSession Session,
        BonboardingStartOptions Options,
        bool Once,
        long Sequence);
}
