/*
 * Runs onboarding tours against FakeInterop and FakeNavigation, so no real browser is involved.
 * FakeInterop reports every CSS target as found except listed selectors, keeps storage in a
 * dictionary and records each activated selector. FakeNavigation updates its Uri and raises
 * location changes synchronously. Each test builds a BonboardingService over these fakes and
 * starts tour "t". It then checks the session's step, status and end reason, the record stored
 * under the tour's key and the event kinds raised. Route matching is checked separately as a table
 * of pattern and path cases.
 */
using System.Text.Json;
using Bit.Bonboarding;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Bit.Bonboarding.Tests;

/// <summary>A browser that finds every target except the selectors listed in <see cref="Missing"/>.</summary>
internal sealed class FakeInterop : IBonboardingInterop
{
    /// <summary>
    /// Selectors listed here are reported as not found on activation. Every other CSS target is
    /// found.
    /// </summary>
    public HashSet<string> Missing { get; } = [];
    /// <summary>
    /// Plays the part of browser storage, keyed as the store writes it; tour t's record sits under
    /// "bit-bonboarding:t".
    /// </summary>
    public Dictionary<string, string> Storage { get; } = [];
    /// <summary>
    /// Holds each activation's selector in order, or "none" when the target has no selector. Tests
    /// use it to see which steps were shown and how often.
    /// </summary>
    public List<string> Activated { get; } = [];
    public bool IsAvailable => true;

    /// <summary>Measured before the activation's own answer, as a popover rendered meanwhile is.</summary>
    public BonboardingStepGeometry? ReportedFirst { get; set; }
    /// <summary>
    /// Set by AttachAsync. ActivateStepAsync dereferences it when ReportedFirst is set, so the
    /// session must attach before it activates a step.
    /// </summary>
    private IBonboardingInteropCallbacks? _callbacks;

    public async ValueTask<BonboardingStepGeometry> ActivateStepAsync(BonboardingStepActivation activation, CancellationToken cancellationToken = default)
    {
        Activated.Add(activation.Target.Selector ?? "none");
        // The kind check comes first, so a target with no selector is never looked up in Missing.
        var found = activation.Target.Kind != BonboardingTargetKind.None && !Missing.Contains(activation.Target.Selector!);
        if (ReportedFirst is { } first)
        {
            // Sends the newer geometry through the session's callback while activation is still
            // pending. It then answers with a copy one sequence older and with no popover size,
            // and the test expects the session to keep the newer measurement.
            await _callbacks!.OnGeometryChangedAsync(first);
            return first with { Popover = default, Sequence = first.Sequence - 1 };
        }
        // In the normal answer, a found target sits at 100,100 with size 50×20 in a 1000×800
        // viewport, with a 200×100 popover. A missing target gets no rect and a TargetIssue.
        return new BonboardingStepGeometry
        {
            Found = found,
            Target = found ? new BonboardingRect(100, 100, 50, 20) : default,
            Viewport = new BonboardingRect(0, 0, 1000, 800),
            Popover = new BonboardingSize(200, 100),
            TargetIssue = found ? null : "none"
        };
    }

    public ValueTask<string?> GetStorageAsync(string key, CancellationToken cancellationToken = default) => ValueTask.FromResult(Storage.GetValueOrDefault(key));
    public ValueTask SetStorageAsync(string key, string value, CancellationToken cancellationToken = default) { Storage[key] = value; return default; }
    public ValueTask<BonboardingBrowserEnvironment> InitializeAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(BonboardingBrowserEnvironment.Unknown);
    public ValueTask AttachAsync(string sessionId, IBonboardingInteropCallbacks callbacks, CancellationToken cancellationToken = default) { _callbacks = callbacks; return default; }
    public ValueTask DetachAsync(string sessionId, CancellationToken cancellationToken = default) => default;
    public ValueTask DeactivateStepAsync(string sessionId, CancellationToken cancellationToken = default) => default;
    /// <summary>
    /// Re-measuring always reports the target as missing, so tests see geometry only from
    /// activation or from explicit callbacks.
    /// </summary>
    public ValueTask<BonboardingStepGeometry> MeasureAsync(string sessionId, CancellationToken cancellationToken = default) => ValueTask.FromResult(BonboardingStepGeometry.Missing);
    public ValueTask SetPopoverAsync(string sessionId, ElementReference? popover, bool trapFocus, CancellationToken cancellationToken = default) => default;
    public ValueTask CaptureFocusAsync(string sessionId, CancellationToken cancellationToken = default) => default;
    public ValueTask RestoreFocusAsync(string sessionId, CancellationToken cancellationToken = default) => default;
    public ValueTask FocusPopoverAsync(string sessionId, CancellationToken cancellationToken = default) => default;
    public ValueTask WatchStorageAsync(string prefix, Func<string, ValueTask> onChanged, CancellationToken cancellationToken = default) => default;
    public ValueTask RemoveStorageAsync(string key, CancellationToken cancellationToken = default) => default;
    public ValueTask<IReadOnlyList<string>> ListStorageKeysAsync(string prefix, CancellationToken cancellationToken = default) => ValueTask.FromResult<IReadOnlyList<string>>([]);
    public ValueTask AttachBeaconAsync(BonboardingBeaconActivation activation, ElementReference beacon, CancellationToken cancellationToken = default) => default;
    public ValueTask DetachBeaconAsync(string beaconId, CancellationToken cancellationToken = default) => default;
    public ValueTask FocusTargetAsync(BonboardingTargetDescriptor target, CancellationToken cancellationToken = default) => default;
}

internal sealed class FakeNavigation : NavigationManager
{
    /// <summary>
    /// Initialize takes the base URI and the absolute start URI. The path's leading slash is
    /// trimmed so it joins the base without doubling.
    /// </summary>
    public FakeNavigation(string path) => Initialize("http://127.0.0.1/", "http://127.0.0.1/" + path.TrimStart('/'));
    /// <summary>
    /// Navigation completes at once: the URI is made absolute, stored and announced as not
    /// intercepted. Location-changed handlers therefore run before NavigateTo returns.
    /// </summary>
    protected override void NavigateToCore(string uri, NavigationOptions options) => NotifyLocationChanged(ToAbsoluteUri(uri).ToString(), false);
    /// <summary>
    /// Uri is set before the base notification so that handlers read the new location.
    /// </summary>
    private void NotifyLocationChanged(string uri, bool intercepted) { Uri = uri; NotifyLocationChanged(intercepted); }
}

public class TourSessionTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own fake browser. Every
    /// service within a test shares it, so a record one tour writes is visible to the next.
    /// </summary>
    private readonly FakeInterop _interop = new();
    /// <summary>
    /// Holds the kinds of every event raised by services built through Service, in the order they
    /// were raised.
    /// </summary>
    private readonly List<BonboardingEventKind> _events = [];

    /// <summary>
    /// Wires a service to the shared fake interop, with default options and a store backed by the
    /// same fake. The navigation manager stays null unless a route test passes one.
    /// </summary>
    private BonboardingService Service(NavigationManager? navigation = null)
    {
        var options = Options.Create(new BonboardingOptions());
        var store = new BonboardingBrowserStore(_interop, options, NullLogger<BonboardingBrowserStore>.Instance, new ServiceCollection().BuildServiceProvider());
        var service = new BonboardingService(options, _interop, store, new BonboardingDefaultLocalizer(options),
            new ServiceCollection().BuildServiceProvider(), NullLoggerFactory.Instance, [], new BonboardingGuidanceRegistry(), navigation);
        service.EventRaised += (_, e) => _events.Add(e.Kind);
        return service;
    }

    /// <summary>
    /// Builds tour "t" with one CSS step per selector, taking the step Id from the selector without
    /// its dot, so ".a" becomes step "a". The missing argument sets the tour-wide missing-target
    /// rule, and null leaves it unset.
    /// </summary>
    private static BonboardingTourDefinition Tour(BonboardingMissingTargetBehavior? missing = null, params string[] targets)
    {
        var tour = new BonboardingTourDefinition { Id = "t", MissingTarget = missing };
        foreach (var target in targets)
        {
            tour.Steps.Add(new BonboardingStepDefinition { Id = target.TrimStart('.'), Target = BonboardingStepTarget.Css(target) });
        }
        return tour;
    }

    /// <summary>
    /// Reads tour t's stored record back with the web JSON options (camel-case names), or returns
    /// null if nothing was written.
    /// </summary>
    private BonboardingRecord? Stored() =>
        _interop.Storage.TryGetValue("bit-bonboarding:t", out var json) ? JsonSerializer.Deserialize<BonboardingRecord>(json, JsonSerializerOptions.Web) : null;

    [Fact]
    public async Task Steps_go_in_order_forward_and_back_and_the_last_next_completes()
    {
        var service = Service();
        var session = (await service.StartOnceAsync(Tour(null, ".a", ".b", ".c")))!;

        // Positions are one-based for display, so the first of three steps shows as 1 of 3.
        Assert.Equal(("a", 1, 3, true), (session.CurrentStep.Id, session.DisplayPosition, session.DisplayCount, session.IsFirstStep));
        // Previous on the first step keeps index 0 and, as Activated shows later, does not
        // activate ".a" again.
        await session.PreviousAsync();
        Assert.Equal(0, session.CurrentIndex);
        await session.NextAsync();
        await session.NextAsync();
        Assert.True(session.IsLastStep);
        await session.PreviousAsync();
        Assert.Equal("b", session.CurrentStep.Id);
        await session.NextAsync();
        // Next on the last step completes the tour, clears the service's active session and raises
        // TourCompleted. Activated lists every step shown, including .b and .c again after going
        // back.
        await session.NextAsync();

        Assert.Equal(BonboardingTourEndReason.Completed, session.EndReason);
        Assert.Null(service.Active);
        Assert.Equal([".a", ".b", ".c", ".b", ".c"], _interop.Activated);
        Assert.Contains(BonboardingEventKind.TourCompleted, _events);
    }

    [Fact]
    public async Task A_closed_tour_is_stored_in_the_shape_the_home_page_reads_and_not_started_again()
    {
        var service = Service();
        var session = (await service.StartOnceAsync(Tour(null, ".a", ".b")))!;
        await session.NextAsync();
        await session.NextAsync();

        var json = _interop.Storage["bit-bonboarding:t"];
        // Checks the raw stored names, not only the deserialized record: version must be 1 and
        // completed must be true.
        using (var document = JsonDocument.Parse(json))
        {
            Assert.Equal(1, document.RootElement.GetProperty("version").GetInt32());
            Assert.True(document.RootElement.GetProperty("completed").GetBoolean());
        }
        Assert.Equal(["a", "b"], Stored()!.VisitedStepIds);
        // StartOnceAsync returns null for a closed tour, and Force starts it regardless.
        Assert.Null(await service.StartOnceAsync(Tour(null, ".a", ".b")));
        Assert.NotNull(await service.StartOnceAsync(Tour(null, ".a", ".b"), new BonboardingStartOptions { Force = true }));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Skip_and_dismiss_end_the_tour_and_mark_it_dismissed(bool skip)
    {
        var session = (await Service().StartOnceAsync(Tour(null, ".a", ".b")))!;
        // Both ways of leaving early must store the record as dismissed and not completed. Only
        // EndReason tells them apart.
        await (skip ? session.SkipAsync() : session.DismissAsync());

        Assert.Equal(skip ? BonboardingTourEndReason.Skipped : BonboardingTourEndReason.Dismissed, session.EndReason);
        Assert.True(Stored()!.Dismissed);
        Assert.False(Stored()!.Completed);
    }

    [Fact]
    public async Task A_cancelled_tour_keeps_its_progress_and_resumes_where_it_stood()
    {
        var service = Service();
        var session = (await service.StartOnceAsync(Tour(null, ".a", ".b", ".c")))!;
        await session.NextAsync();
        // CancelAsync lives on the concrete session type, not on the type StartOnceAsync returns.
        await ((BonboardingTourSession)session).CancelAsync();

        Assert.Equal(BonboardingTourEndReason.Cancelled, session.EndReason);
        // Cancelling leaves the record open, so the next StartOnceAsync resumes at step b and
        // raises TourResumed.
        Assert.False(Stored()!.IsClosed);
        var resumed = (await service.StartOnceAsync(Tour(null, ".a", ".b", ".c")))!;
        Assert.Equal("b", resumed.CurrentStep.Id);
        Assert.Contains(BonboardingEventKind.TourResumed, _events);
    }

    [Fact]
    public async Task Missing_targets_follow_the_step_rule()
    {
        // ".b" is reported missing for every tour in this test, and each tour below applies a
        // different MissingTarget rule to it.
        _interop.Missing.Add(".b");

        var skipped = (await Service().StartOnceAsync(Tour(BonboardingMissingTargetBehavior.Skip, ".a", ".b", ".c")))!;
        // With Skip, Next from a passes over the missing b to c, and Previous from c passes over
        // it back to a.
        await skipped.NextAsync();
        Assert.Equal("c", skipped.CurrentStep.Id);
        await skipped.PreviousAsync();
        Assert.Equal("a", skipped.CurrentStep.Id);

        // The later tours reuse id t and the same fake storage, so Force makes each one start
        // whatever record an earlier tour left behind.
        var waiting = (BonboardingTourSession)(await Service().StartOnceAsync(Tour(BonboardingMissingTargetBehavior.Wait, ".b"), new() { Force = true }))!;
        // With Wait, the session waits for its target without hiding. A found geometry arriving
        // through the callback then makes it run with no target issue and a placement.
        Assert.Equal((true, false, BonboardingWaitReason.Target), (waiting.IsWaiting, waiting.IsHidden, waiting.WaitReason));
        await waiting.OnGeometryChangedAsync(new BonboardingStepGeometry { Found = true, Target = new(10, 10, 5, 5), Viewport = new(0, 0, 1000, 800), Popover = new(200, 100) });
        Assert.Equal((BonboardingTourStatus.Running, BonboardingTargetIssue.None), (waiting.Status, waiting.TargetIssue));
        Assert.NotNull(waiting.Placement);

        var hidden = (BonboardingTourSession)(await Service().StartOnceAsync(Tour(BonboardingMissingTargetBehavior.Hide, ".b"), new() { Force = true }))!;
        // With Hide, the only step is hidden. When the wait times out with NotFound, the tour ends
        // as Completed.
        Assert.True(hidden.IsHidden);
        await hidden.OnWaitTimedOutAsync(BonboardingTargetIssue.NotFound);
        Assert.Equal(BonboardingTourEndReason.Completed, hidden.EndReason);

        var shown = (BonboardingTourSession)(await Service().StartOnceAsync(Tour(BonboardingMissingTargetBehavior.Show, ".b"), new() { Force = true }))!;
        // With Show, the step runs anyway and its popover is placed at the center.
        Assert.Equal((BonboardingTourStatus.Running, BonboardingPlacementSide.Center), (shown.Status, shown.Placement!.Side));

        var failed = (await Service().StartOnceAsync(Tour(BonboardingMissingTargetBehavior.Fail, ".b"), new() { Force = true }))!;
        // With Fail, the tour has already ended as Failed when StartOnceAsync returns.
        Assert.Equal(BonboardingTourEndReason.Failed, failed.EndReason);
    }

    [Fact]
    public async Task A_measurement_reported_before_the_activations_answer_places_the_popover()
    {
        // Sequence 2 arrives through the callback during activation. Activation then answers with
        // sequence 1 and no popover size, yet a placement must still exist.
        _interop.ReportedFirst = new BonboardingStepGeometry { Found = true, Target = new(10, 10, 5, 5), Viewport = new(0, 0, 1000, 800), Popover = new(200, 100), Sequence = 2 };

        var session = (BonboardingTourSession)(await Service().StartOnceAsync(Tour(null, ".a")))!;

        Assert.NotNull(session.Placement);
    }

    [Fact]
    public async Task A_step_on_another_route_navigates_there_and_waits_while_the_visitor_is_away()
    {
        var navigation = new FakeNavigation("/");
        var tour = new BonboardingTourDefinition { Id = "t" };
        tour.Steps.Add(new BonboardingStepDefinition { Id = "home", Route = "/", Target = BonboardingStepTarget.Css(".a") });
        tour.Steps.Add(new BonboardingStepDefinition { Id = "new", Route = "/new", Target = BonboardingStepTarget.Css(".b") });
        var session = (BonboardingTourSession)(await Service(navigation).StartOnceAsync(tour))!;

        await session.NextAsync();
        // Next to the step with Route "/new" navigates immediately. Task.Yield gives the session's
        // pending continuation a turn before the status is read.
        Assert.Equal("http://127.0.0.1/new", navigation.Uri);
        await Task.Yield();
        Assert.Equal((BonboardingTourStatus.Running, "new"), (session.Status, session.CurrentStep.Id));

        // Leaving the step's route marks the session as away at once. Returning to "/new" ends the
        // wait after one yield.
        navigation.NavigateTo("/elsewhere");
        Assert.True(session.IsAway);
        navigation.NavigateTo("/new");
        await Task.Yield();
        Assert.False(session.IsWaiting);
    }

    [Fact]
    public async Task Invalid_tours_are_refused_with_the_first_failing_step()
    {
        // Both steps get Id "a". StartOnceAsync throws naming the first failing step, and Validate
        // reports a duplicate-step-id issue.
        var tour = Tour(null, ".a", ".a");
        var error = await Assert.ThrowsAsync<BonboardingException>(() => Service().StartOnceAsync(tour));
        Assert.Equal("a", error.StepId);
        Assert.Contains(tour.Validate(), issue => issue.Code == "duplicate-step-id");
        // A tour Id made only of whitespace counts as missing.
        Assert.Contains(new BonboardingTourDefinition { Id = " " }.Validate(), issue => issue.Code == "missing-tour-id");
    }

    [Fact]
    public async Task Actions_apply_their_effect_after_their_click()
    {
        var clicked = 0;
        var tour = Tour(null, ".a", ".b", ".c");
        var session = (await Service().StartOnceAsync(tour))!;
        // The OnClick handler runs once, and the GoTo effect moves the session from a straight to
        // c.
        await session.InvokeActionAsync(new BonboardingStepAction { Label = "go", Effect = BonboardingStepActionEffect.GoTo, TargetStepId = "c", OnClick = _ => { clicked++; return default; } });
        Assert.Equal(("c", 1), (session.CurrentStep.Id, clicked));
        // Snooze ends the tour as Snoozed and stores a record that counts as snoozed at the
        // current time.
        await session.InvokeActionAsync(new BonboardingStepAction { Label = "later", Effect = BonboardingStepActionEffect.Snooze });
        Assert.Equal(BonboardingTourEndReason.Snoozed, session.EndReason);
        Assert.True(Stored()!.IsSnoozedAt(DateTimeOffset.UtcNow));
    }
}

public class RouteMatcherTests
{
    [Theory]
    [InlineData("/", "", true)]
    [InlineData("/", "new", false)]
    [InlineData("/Home/", "home?x=1#top", true)]
    [InlineData("settings/*", "settings/profile", true)]
    [InlineData("settings/*", "settingsx", false)]
    [InlineData(null, "anything", true)]
    public void Routes_match_normalized_and_by_trailing_wildcard(string? pattern, string path, bool matches) =>
        Assert.Equal(matches, BonboardingRouteMatcher.Matches(pattern, path));
}
