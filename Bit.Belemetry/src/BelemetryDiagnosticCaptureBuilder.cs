/*
 * Builds one diagnostic capture from a session's recorder. BuildAsync first gathers recorded
 * events within the lookback, exception groups, drop counts and a subject event. It can then ask
 * the page's script for browser evidence and merge its events and exception groups. Next it sorts
 * the timeline and adds release facts, component details and provider snapshots. Limit runs last
 * and trims the result to the size budget. Providers come from the owning session's scope through
 * Resolve, so with no owner, or a disposed one, components rest on the timeline alone and there
 * are no snapshots.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.Belemetry;

/// <summary>
/// Assembles one capture from a recorder: the timeline within the lookback, exception groups,
/// release, components, snapshots and the page's browser evidence, each under the current consent
/// and the bundle size limit. Any failure gives a failed capture, never an exception.
/// </summary>
internal sealed class BelemetryDiagnosticCaptureBuilder(
    BelemetryDiagnosticHub hub, BelemetryDiagnosticRecorder recorder, BelemetryDiagnosticsService? owner)
{
    /// <summary>
    /// Cancellation requested by the caller escapes; any other exception, including a snapshot
    /// timeout that escapes, returns a failed capture.
    /// </summary>
    public async ValueTask<BelemetryDiagnosticCapture> BuildAsync(
        BelemetryDiagnosticCaptureOptions options, BelemetryCaptureTrigger trigger, CancellationToken cancellationToken)
    {
        try
        {
            // The capture's own interop and provider calls stay out of the timeline they describe.
            using var suppression = BelemetryDiagnosticHub.Suppress();
            var settings = hub.Settings;
            var bridge = owner?.Bridge;
            // This consent view is stored as it stood at the start; later checks call
            // hub.MayCapture again.
            var (granted, decided) = hub.ConsentState();
            var sanitizer = hub.Sanitizer;
            // Shared by ref between the description and the subject's exception.
            var counters = new BelemetrySanitizeCounters();
            var content = new BelemetryCaptureContent
            {
                Id = BelemetryCaptureContent.NewId(),
                CreatedAt = DateTimeOffset.UtcNow,
                Trigger = trigger,
                Options = hub.Options,
                Sanitizer = sanitizer,
                Host = settings.Host,
                Description = options.Description is null ? null : sanitizer.Text(options.Description, 4000, ref counters),
                Granted = granted,
                ConsentDecided = decided,
                MayCapture = hub.MayCapture,
                // On the server the page keeps its own consent; elsewhere it is the app's.
                MayCaptureBrowser = settings.IsServer && bridge is not null
                    ? feature => (bridge.PageConsent.Features & feature) == feature
                    : hub.MayCapture,
            };

            // Filled only from browser evidence and then handed to Release; it stays empty when
            // evidence is not requested or not returned.
            var browserFacts = new Dictionary<string, string>(StringComparer.Ordinal);
            if (options.IncludeRecentActivity) AddEvents(content, options);
            if (hub.MayCapture(BelemetryFeatures.Errors)) content.Groups.AddRange(recorder.Groups());
            // Drop counts are copied even when recent activity is not included.
            foreach (var (reason, count) in recorder.Dropped()) content.AddDropped(reason, count);
            // A thrown exception makes a fresh subject; otherwise the trigger's event is looked up
            // among the included events and stays null if lookback or consent left it out.
            if (options.Exception is { } thrown) content.Subject = Subject(thrown, ref counters);
            else if (trigger.EventSequence is { } sequence) content.Subject = content.Events.FirstOrDefault(e => e.Sequence == sequence);

            if (options.IncludeBrowserEvidence && settings.Options.Browser.Enabled)
            {
                // Set before the call, so a capture can tell evidence that was asked for but
                // unavailable from evidence never asked for.
                content.BrowserRequested = true;
                // The bridge is null without an owner; a null root means the page returned
                // nothing.
                if (bridge is not null && await bridge.GetDiagnosticsAsync(cancellationToken) is { } root)
                {
                    content.BrowserAvailable = true;
                    var evidence = BelemetryBrowserEvidence.Read(root, hub);
                    foreach (var (reason, count) in evidence.Dropped) content.AddDropped(reason, count);
                    foreach (var (key, value) in evidence.Browser) browserFacts[key] = value;
                    content.Events.AddRange(evidence.Events);
                    AddBrowserGroups(content, evidence.Events);
                }
            }
            // Browser and .NET events interleave by time, and equal times fall back to sequence;
            // two events with the same timestamp and sequences 7 and 4 come out as 4, then 7.
            content.Events.Sort((a, b) => a.TimeUnixNano == b.TimeUnixNano ? a.Sequence.CompareTo(b.Sequence) : a.TimeUnixNano.CompareTo(b.TimeUnixNano));

            content.Release = Release(settings, browserFacts);
            // Runs after browser events are merged, so component types seen only in the browser
            // are counted too.
            if (options.IncludeComponentContext) await AddComponentsAsync(content, cancellationToken);
            if (options.IncludeSnapshots) await AddSnapshotsAsync(content, options, cancellationToken);
            // Runs last, so it measures every section already filled in.
            Limit(content);
            return new BelemetryDiagnosticCapture(content);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return BelemetryDiagnosticCapture.Failed(trigger, exception.Message);
        }
    }

    /// <summary>Recorded events within the lookback whose feature the user granted.</summary>
    private void AddEvents(BelemetryCaptureContent content, BelemetryDiagnosticCaptureOptions options)
    {
        // A null, zero or negative lookback keeps everything; a capture at second 100 with a 30
        // second lookback keeps events from second 70 on.
        var oldest = options.Lookback is { } lookback && lookback > TimeSpan.Zero
            ? BelemetryTime.ToUnixNano(content.CreatedAt - lookback) : long.MinValue;
        foreach (var e in recorder.Events())
        {
            // The lookback is checked first, so an old event without consent counts as
            // lookback-omitted. Events with feature None always pass the consent check.
            if (e.TimeUnixNano < oldest) content.LookbackOmitted++;
            else if (e.Feature != BelemetryFeatures.None && !hub.MayCapture(e.Feature)) content.ConsentOmitted++;
            else content.Events.Add(e);
        }
    }

    /// <summary>
    /// AddEvents has already run, so this new event is not in this capture's Events; it is held in
    /// Subject and handed to the recorder through hub.Record.
    /// </summary>
    private BelemetryDiagnosticEvent Subject(Exception thrown, ref BelemetrySanitizeCounters counters)
    {
        var exception = hub.Factory.FromException(thrown, "tracked", ref counters);
        var subject = new BelemetryDiagnosticEvent
        {
            Sequence = recorder.NextSequence(),
            TimeUnixNano = BelemetryTime.NowUnixNano(),
            ElapsedMilliseconds = recorder.ElapsedMilliseconds(),
            Category = BelemetryDiagnosticCategories.Exception,
            Name = exception.Type,
            Severity = BelemetrySeverity.Error,
            Outcome = BelemetryDiagnosticOutcome.Failure,
            Source = BelemetryDiagnosticSource.Dotnet,
            Feature = BelemetryFeatures.Errors,
            Exception = exception,
            Message = exception.Message,
        };
        hub.Record(recorder, subject);
        return subject;
    }

    /// <summary>Browser exceptions are grouped here; their groups belong to the Browser section.</summary>
    private static void AddBrowserGroups(BelemetryCaptureContent content, List<BelemetryDiagnosticEvent> events)
    {
        // Events without an exception are skipped; grouping is by fingerprint.
        foreach (var group in events.Where(e => e.Exception is not null).GroupBy(e => e.Exception!.Fingerprint))
        {
            var first = group.First().Exception!;
            var times = group.Select(e => new DateTimeOffset(BelemetryTime.ToDateTime(e.TimeUnixNano))).ToList();
            // The fingerprint is marked as browser even when a group with it already exists; that
            // existing group is kept as is and its counts are not merged.
            content.BrowserGroups.Add(group.Key);
            if (content.Groups.Any(g => g.Fingerprint == group.Key)) continue;
            // Count and first and last seen cover every occurrence. Only the last five occurrences
            // are listed, in evidence order, because this runs before the timeline sort.
            content.Groups.Add(new BelemetryExceptionGroup
            {
                Fingerprint = group.Key,
                FingerprintVersion = first.CustomFingerprint ? "custom" : "1",
                ExceptionType = first.Type,
                MessageTemplate = first.MessageTemplate,
                Anchor = first.Anchor,
                Classification = first.Classification,
                Count = group.Count(),
                FirstSeen = times.Min(),
                LastSeen = times.Max(),
                Occurrences = group.TakeLast(5).Select(e => new BelemetryExceptionOccurrence(e.Sequence,
                    BelemetryTime.ToDateTime(e.TimeUnixNano), null, e.TraceId, e.Route, e.ComponentType, e.Exception!.Message, "browser")).ToList(),
            });
        }
    }

    /// <summary>
    /// Metadata is copied into a new ordinal dictionary, while the browser facts dictionary is used
    /// directly.
    /// </summary>
    private static BelemetryReleaseInfo Release(BelemetrySettings settings, Dictionary<string, string> browser) => new()
    {
        ServiceName = settings.ServiceName,
        ServiceVersion = settings.ServiceVersion,
        ServiceNamespace = settings.Options.ServiceNamespace,
        Environment = settings.Options.Environment,
        Commit = settings.Options.Diagnostics.Release.Commit,
        BuildId = settings.Options.Diagnostics.Release.BuildId,
        ConfigurationVersion = settings.Options.Diagnostics.Release.ConfigurationVersion,
        Host = settings.Host,
        Runtime = RuntimeInformation.FrameworkDescription,
        OperatingSystem = RuntimeInformation.OSDescription,
        Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
        SdkVersion = BelemetrySettings.SdkVersion,
        Metadata = new Dictionary<string, string>(settings.Options.Diagnostics.Release.Metadata, StringComparer.Ordinal),
        Browser = browser,
    };

    /// <summary>
    /// The registered context providers describe the component types of the timeline; types they
    /// do not describe come from the timeline and the render statistics alone.
    /// </summary>
    private async Task AddComponentsAsync(BelemetryCaptureContent content, CancellationToken cancellationToken)
    {
        // Per component type, how many timeline events name it and how many of those failed.
        var timeline = content.Events.Where(e => e.ComponentType is not null).GroupBy(e => e.ComponentType!)
            .ToDictionary(g => g.Key, g => (Events: g.Count(), Failures: g.Count(e => e.IsFailure)), StringComparer.Ordinal);
        var renders = recorder.RenderStats();
        // Timeline types come first, then types known only from render statistics, compared
        // ordinally.
        var types = timeline.Keys.Concat(renders.Keys).Distinct(StringComparer.Ordinal).ToList();
        var described = new Dictionary<string, BelemetryComponentInfo>(StringComparer.Ordinal);
        var request = new BelemetryComponentContextRequest
        {
            ComponentTypes = types,
            Route = content.Events.LastOrDefault(e => e.Route is not null)?.Route,
        };
        // Providers are asked in turn; for each type, the first description returned wins, because
        // TryAdd ignores later ones.
        foreach (var provider in Resolve<IBelemetryComponentContextProvider>())
        {
            try
            {
                foreach (var info in await provider.DescribeAsync(request, cancellationToken))
                    described.TryAdd(info.Type, info);
                // Names the first provider that answered without throwing.
                content.ComponentProvider ??= provider.Name;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A provider failure is noted and the next provider is still asked; cancellation
                // is not caught.
                content.Unavailable.Add($"The component context provider '{provider.Name}' failed: {exception.GetType().Name}.");
            }
        }
        // Only the first MaxComponents types get an entry, so timeline types take priority over
        // render-only ones.
        foreach (var type in types.Take(request.MaxComponents))
        {
            // A missing entry leaves default values, so Events and Failures become zero.
            timeline.TryGetValue(type, out var seen);
            renders.TryGetValue(type, out var rendered);
            var info = described.GetValueOrDefault(type);
            // Values from a provider win. Otherwise render statistics fill in, and a type with no
            // renders gets null rather than zero. The fallbacks are Association "framework" and
            // Source "timeline".
            content.Components.Add(new BelemetryComponentInfo
            {
                Type = type,
                Association = info?.Association ?? "framework",
                InstanceKey = info?.InstanceKey,
                Ancestors = info?.Ancestors,
                RenderCount = info?.RenderCount ?? (rendered.Count > 0 ? rendered.Count : null),
                RenderMilliseconds = info?.RenderMilliseconds ?? (rendered.Count > 0 ? rendered.Milliseconds : null),
                Events = seen.Events,
                Failures = seen.Failures,
                Source = info?.Source ?? "timeline",
            });
        }
    }

    private async Task AddSnapshotsAsync(BelemetryCaptureContent content, BelemetryDiagnosticCaptureOptions options, CancellationToken cancellationToken)
    {
        content.SnapshotsRequested = true;
        var limits = hub.Options.Snapshots;
        var context = new BelemetrySnapshotContext
        {
            Reason = content.Trigger.Reason,
            ForCapture = true,
            Exception = content.Subject?.Exception,
            Route = content.Events.LastOrDefault(e => e.Route is not null)?.Route,
        };
        foreach (var provider in Resolve<IBelemetrySnapshotProvider>())
        {
            // A null provider list means every snapshot provider is asked.
            if (options.SnapshotProviders is { } names && !names.Contains(provider.Name)) continue;
            // The time is taken before the call, so it marks when capturing began even if the
            // provider is slow.
            var time = DateTimeOffset.UtcNow;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A zero, negative or infinite timeout leaves only the caller's token in force.
            if (limits.Timeout > TimeSpan.Zero && limits.Timeout != Timeout.InfiniteTimeSpan) timeout.CancelAfter(limits.Timeout);
            try
            {
                var data = await provider.CaptureAsync(context, timeout.Token);
                // Null or empty data is still recorded, with status Empty.
                if (data is null || data.Count == 0)
                {
                    content.Snapshots.Add(new() { Name = provider.Name, Status = BelemetrySnapshotStatus.Empty, Time = time });
                    continue;
                }
                var counters = new BelemetrySanitizeCounters();
                // Null values are dropped before sanitizing; each snapshot gets its own counters.
                var tree = hub.Sanitizer.Tree(data.Where(p => p.Value is not null).ToDictionary(p => p.Key, p => p.Value!), limits, ref counters);
                content.Snapshots.Add(new()
                {
                    Name = provider.Name, Status = BelemetrySnapshotStatus.Captured, Time = time, Data = tree,
                    Redactions = counters.Redactions, Truncations = counters.Truncations, Omissions = counters.Omissions,
                });
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation that the caller did not request is this provider's timeout.
                content.Snapshots.Add(new() { Name = provider.Name, Status = BelemetrySnapshotStatus.TimedOut, Time = time });
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Only the exception's type name is kept, not its message.
                content.Snapshots.Add(new() { Name = provider.Name, Status = BelemetrySnapshotStatus.Failed, Time = time, Error = exception.GetType().Name });
            }
        }
    }

    /// <summary>
    /// Holds the bundle to MaxBundleBytes: snapshots go first, then the oldest events, while the
    /// subject always stays.
    /// </summary>
    private static void Limit(BelemetryCaptureContent content)
    {
        var budget = (long)content.Options.MaxBundleBytes;
        // A zero or negative MaxBundleBytes means no limit.
        if (budget <= 0) return;
        // An estimate: the measured sections plus each event's own estimated size.
        var size = BelemetrySupportBundle.MeasureParts(content.Release, content.Groups, content.Components, content.Snapshots)
            + content.Events.Sum(e => (long)e.EstimatedBytes);
        // Snapshots go from the end of the list. The difference is measured on the snapshots
        // alone, so exactly what was removed is subtracted.
        while (size > budget && content.Snapshots.Count > 0)
        {
            var before = BelemetrySupportBundle.MeasureParts(null, [], [], content.Snapshots);
            content.Snapshots.RemoveAt(content.Snapshots.Count - 1);
            size -= before - BelemetrySupportBundle.MeasureParts(null, [], [], content.Snapshots);
            content.AddDropped("snapshot_size_limit", 1);
        }
        // Events go from index 0, the oldest after the sort. The index moves only past the
        // subject, because RemoveAt shifts the rest down. With a budget of 1000, a size of 1300
        // and 200-byte events, the two oldest go and 900 remains. The loop ends once only the
        // subject is left, even if the size is still over budget.
        for (var i = 0; size > budget && i < content.Events.Count;)
        {
            if (ReferenceEquals(content.Events[i], content.Subject)) { i++; continue; }
            size -= content.Events[i].EstimatedBytes;
            content.Events.RemoveAt(i);
            content.LimitOmitted++;
        }
    }

    /// <summary>Providers from the session's scope; none when there is no session or it is gone.</summary>
    private IEnumerable<T> Resolve<T>()
    {
        if (owner is null || owner.IsDisposed) return [];
        // ToList runs inside the try, so a scope disposed during enumeration is caught too.
        try { return owner.Services.GetServices<T>().ToList(); }
        catch (ObjectDisposedException) { return []; }
    }
}
