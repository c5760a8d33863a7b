using System.Globalization;

namespace Bit.Belemetry;

/// <summary>
/// The local evidence bundle, not a handle to a remote data set. Every view in here
/// answers the same question: what would upload if the bundle went up right now?
///
/// The exclusion API records each change on the capture, so a report never quietly
/// disagrees with the included sections and counts.
/// </summary>
public sealed class BelemetryDiagnosticCapture
{
    private readonly List<BelemetryDiagnosticEvent> _events;
    private readonly BelemetryCaptureContent _content;
    /// <summary>
    /// Reference equality, so leaving one event out never hides another event that only compares
    /// equal to it.
    /// </summary>
    private readonly HashSet<BelemetryDiagnosticEvent> _excludedEvents =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<string> _redactedKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _excludedSnapshots = new(StringComparer.Ordinal);
    private readonly List<string> _userChanges = [];

    private BelemetryIssueReport? _report;
    private long _reportConsent;
    private string? _description;

    public BelemetryBundleSections IncludedSections { get; private set; } = BelemetryBundleSections.All;

    internal BelemetryDiagnosticCapture(BelemetryCaptureContent content)
    {
        _content = content;
        _events = content.Events;
        _description = content.Description;

        Id = content.Id;
        CreatedAt = content.CreatedAt;
        Trigger = content.Trigger;
        Succeeded = true;
    }

    /// <summary>
    /// A failed capture has empty content and Succeeded is false. Every mutating or exporting call
    /// then throws through EnsureSucceeded.
    /// </summary>
    private BelemetryDiagnosticCapture(string id, DateTimeOffset createdAt, BelemetryCaptureTrigger trigger, string error)
    {
        _content = new BelemetryCaptureContent { Id = id, CreatedAt = createdAt, Trigger = trigger, Options = new() };
        _events = [];

        Id = id;
        CreatedAt = createdAt;
        Trigger = trigger;
        Error = error;
    }

    internal static BelemetryDiagnosticCapture Failed(BelemetryCaptureTrigger trigger, string error) =>
        new(BelemetryCaptureContent.NewId(), DateTimeOffset.UtcNow, trigger, error);

    // ---- Capture-level metadata ----

    public string Id { get; }

    public DateTimeOffset CreatedAt { get; }

    public BelemetryCaptureTrigger Trigger { get; }

    public bool Succeeded { get; }

    public string? Error { get; }

    // Release
    public BelemetryReleaseInfo? Release => Includes(BelemetryBundleSections.Release) ? _content.Release : null;

    // ---- Counted views: what would upload ----

    /// <summary>Only what the current settings would upload. Covers the diagnostic buffer, spans included.</summary>
    public IReadOnlyList<BelemetryDiagnosticEvent> Events => _events.Where(IsExported).ToList();

    /// <summary>The deliberate error report this capture is about, if any.</summary>
    public BelemetryDiagnosticEvent? Subject => _content.Subject is { } s && IsExported(s) ? s : null;

    /// <summary>
    /// Exception groups with only the occurrences that will actually upload. In-flight
    /// resolution runs against the real thing, so a group can stop looking unhandled if
    /// its only handled occurrence was excluded here.
    /// </summary>
    public IReadOnlyList<BelemetryExceptionGroup> ExceptionGroups
    {
        get
        {
            // With the section out or error capture denied, no groups show, even though excluded
            // events stay in the buffer.
            if (!Includes(BelemetryBundleSections.Exceptions) || !MayCapture(BelemetryFeatures.Errors))
            {
                return [];
            }

            // An occurrence is matched by fingerprint, sequence and origin together. Equal
            // sequence numbers from the app and the browser then stay apart.
            var exported = new HashSet<(string, long, bool)>();
            var exportedFingerprints = new HashSet<string>(StringComparer.Ordinal);
            var excludedFingerprints = new HashSet<string>(StringComparer.Ordinal);

            foreach (var e in _events)
            {
                if (e.Exception is not { } x)
                {
                    continue;
                }

                if (IsExported(e))
                {
                    exported.Add((x.Fingerprint, e.Sequence, e.Source == BelemetryDiagnosticSource.Browser));
                    exportedFingerprints.Add(x.Fingerprint);
                }
                else
                {
                    excludedFingerprints.Add(x.Fingerprint);
                }
            }

            var groups = new List<BelemetryExceptionGroup>(_content.Groups.Count);

            foreach (var group in _content.Groups)
            {
                // Groups seen in the browser go with the Browser section, even if some of their
                // occurrences came from the app.
                if (!Includes(BelemetryBundleSections.Browser) && _content.BrowserGroups.Contains(group.Fingerprint))
                {
                    continue;
                }

                // A group only in the error list, whose occurrences were all filtered out, goes
                // entirely; partially filtered, only the occurrences it actually has.
                if (excludedFingerprints.Contains(group.Fingerprint) && !exportedFingerprints.Contains(group.Fingerprint))
                {
                    continue;
                }

                // An occurrence without a sequence can never be matched to an exported event, so
                // it is left out of a filtered group.
                var occurrences = group.Occurrences.Where(o =>
                    o.Sequence is { } s && exported.Contains((group.Fingerprint, s, o.Origin == "browser"))).ToList();

                // The original group is reused when nothing was filtered. Otherwise Count,
                // FirstSeen and LastSeen still describe the whole group, not only the kept
                // occurrences.
                groups.Add(occurrences.Count == group.Occurrences.Count
                    ? group
                    : new()
                    {
                        Fingerprint = group.Fingerprint,
                        FingerprintVersion = group.FingerprintVersion,
                        ExceptionType = group.ExceptionType,
                        MessageTemplate = group.MessageTemplate,
                        Anchor = group.Anchor,
                        Classification = group.Classification,
                        Count = group.Count,
                        FirstSeen = group.FirstSeen,
                        LastSeen = group.LastSeen,
                        Releases = group.Releases,
                        Occurrences = occurrences,
                    });
            }

            return groups;
        }
    }

    public IReadOnlyList<BelemetryComponentInfo> Components =>
        Includes(BelemetryBundleSections.Components) ? _content.Components : [];

    public IReadOnlyList<BelemetryDiagnosticSnapshot> Snapshots
    {
        get
        {
            if (!Includes(BelemetryBundleSections.Snapshots))
            {
                return new List<BelemetryDiagnosticSnapshot>();
            }

            // Excluded snapshots stay in the list with an Excluded status, so the preview shows
            // that they were dropped.
            return _content.Snapshots
                .Select(s => _excludedSnapshots.Contains(s.Name) ? s.WithStatus(BelemetrySnapshotStatus.Excluded) : s)
                .ToList();
        }
    }

    public string? Description => Includes(BelemetryBundleSections.Description) ? _description : null;

    /// <summary>The sections of the bundle, and how each one fares under the current settings.</summary>
    public IReadOnlyList<BelemetryBundleSection> Sections => BelemetryCaptureSummary.Sections(this, _content);

    /// <summary>What is missing from this bundle, and why.</summary>
    public IReadOnlyList<string> MissingEvidence => BelemetryCaptureSummary.Missing(this, _content);

    /// <summary>
    /// Attribute keys whose values were removed by the allow-list when recording. The
    /// bundle says they were absent rather than hiding the removal, so a report is never
    /// more complete than it really is.
    /// </summary>
    public IReadOnlyCollection<string> RedactedAttributes => _redactedKeys;

    /// <summary>What you changed about this capture after it was made.</summary>
    public IReadOnlyList<string> UserChanges => _userChanges;

    public bool IsConfirmed { get; private set; }

    /// <summary>
    /// The same sanitized report the host returns, rebuilt so it matches the sections that
    /// are currently included and does not regrow excluded evidence. Cached until something
    /// changes how much would upload.
    /// </summary>
    public BelemetryIssueReport Report
    {
        get
        {
            var consent = ConsentKey();

            // The cached report is rebuilt when a change has cleared it or when a capture window
            // now answers differently. A window can change without any call to this class.
            if (_report is null || consent != _reportConsent)
            {
                _reportConsent = consent;
                _report = BelemetryIssueReportBuilder.Build(this, _content);
            }

            return _report;
        }
    }

    /// <summary>
    /// Packs the capture permissions into one number so Report can tell when they change. The loop
    /// visits the twelve single-bit flags 1, 2, 4 … 2048, and each flag gets two bits: bit 2k for
    /// the app window and bit 2k+1 for the browser window. For example, flag 4 is the third flag (k
    /// = 2), so it sets bits 4 and 5. A missing delegate counts as allowed, the same as IsExported
    /// treats it.
    /// </summary>
    private long ConsentKey()
    {
        long key = 0;
        var bit = 0;
        for (var i = 1; i <= 4095; i <<= 1, bit += 2)
        {
            var f = (BelemetryFeatures)i;
            if (_content.MayCapture?.Invoke(f) is null or true) key |= (long)1 << bit;
            if (_content.MayCaptureBrowser?.Invoke(f) is null or true) key |= (long)2 << bit;
        }
        return key;
    }

    // Internal hooks for the bundle writer.

    internal BelemetryCaptureContent Content => _content;

    internal ISet<string> RedactedKeys => _redactedKeys;

    // ---- Exclusions ----

    public void ExcludeSection(BelemetryBundleSections section)
    {
        EnsureSucceeded();
        // A section that is already excluded is not recorded again and keeps confirmation.
        if ((IncludedSections & section) == 0) return;
        IncludedSections &= ~section;
        Changed($"excluded section {section}");
    }

    public void IncludeSection(BelemetryBundleSections section)
    {
        EnsureSucceeded();
        if ((IncludedSections & section) == section) return;
        // Bits outside All are masked off, so IncludedSections never gains unknown sections.
        IncludedSections |= section & BelemetryBundleSections.All;
        Changed($"included section {section}");
    }

    /// <summary>
    /// Leaves one event out. Only what produced it goes with it: the group and its siblings
    /// stay.
    /// </summary>
    public bool ExcludeEvent(BelemetryDiagnosticEvent diagnosticEvent)
    {
        EnsureSucceeded();
        ArgumentNullException.ThrowIfNull(diagnosticEvent);

        // Only events of this capture can be excluded. Excluding the same event twice returns
        // false and records nothing.
        if (!_events.Contains(diagnosticEvent) || !_excludedEvents.Add(diagnosticEvent)) return false;
        Changed($"excluded event {BelemetryDiagnosticJson.EventId(diagnosticEvent)}");
        return true;
    }

    public void SetDescription(string? description)
    {
        EnsureSucceeded();

        var counters = new BelemetrySanitizeCounters();
        // The description is capped at 4000 characters, through the sanitizer when there is one
        // and by plain truncation otherwise.
        var value = description is null ? null :
            (_content.Sanitizer?.Text(description, 4000, ref counters) ?? BelemetryValueLimit.Truncate(description, 4000));

        // The comparison uses the sanitized value, so setting the same text again records no
        // change.
        if (string.Equals(value, _description, StringComparison.Ordinal)) return;
        // A blank description is stored as none, so the Description section never carries
        // whitespace alone.
        _description = string.IsNullOrWhiteSpace(value) ? null : value;
        Changed(_description is null ? "removed description" : "set description");
    }

    // ---- Confirm and write ----

    /// <summary>
    /// Marks the capture as confirmed: you have looked at it and agree for this exact set
    /// of included sections. Excluding another section afterwards takes confirmation off.
    /// </summary>
    public void Confirm()
    {
        EnsureSucceeded();
        IsConfirmed = true;
    }

    /// <summary>
    /// Writes the local support bundle for the same set of included sections the preview
    /// shows. There is no upload step: the developer sends the bundle on their own terms.
    /// </summary>
    public Task<byte[]> ExportAsync(CancellationToken cancellationToken = default)
    {
        EnsureSucceeded();

        // Export is refused until Confirm has been called since the last recorded change.
        if (!IsConfirmed)
        {
            throw new InvalidOperationException(
                "Confirm() the capture after previewing it: a support bundle is only exported on purpose.");
        }

        return Task.FromResult(BelemetrySupportBundle.Write(this, cancellationToken));
    }

    // ---- Release actions ----

    public string SuggestedFileName
    {
        get
        {
            // Characters outside ASCII letters, digits, '-', '.' and '_' become '-', so the
            // service name cannot add path separators to the file name.
            var service = new string((Release?.ServiceName ?? "app").Select(c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-').ToArray());

            // The service part is capped at 40 characters. The timestamp and Id always follow it
            // in full.
            if (service.Length > 40)
            {
                service = service[..40];
            }

            // The timestamp is in UTC, so the name does not depend on the local time zone.
            return $"{service}-diagnostics-{CreatedAt.ToUniversalTime():yyyyMMdd-HHmmss}-{Id}.zip";
        }
    }

    /// <summary>The report in the format a tracker takes.</summary>
    public string ToMarkdown() => Report.ToMarkdown();

    // ---- Helpers shared with the bundle writer ----

    internal bool Includes(BelemetryBundleSections section) => (IncludedSections & section) == section;

    internal bool IsExported(BelemetryDiagnosticEvent e)
    {
        if (_excludedEvents.Contains(e))
        {
            return false;
        }

        var window = e.Source == BelemetryDiagnosticSource.Browser ? _content.MayCaptureBrowser : _content.MayCapture;
        // Events with no feature are not subject to the capture windows, and a window with no
        // delegate allows everything.
        if (e.Feature != BelemetryFeatures.None && window is { } mayCapture && !mayCapture(e.Feature))
        {
            return false;
        }

        // App events are the timeline; browser events are their own section, so one of the
        // two can be left out without the other going with it.
        return e.Source == BelemetryDiagnosticSource.Browser
            ? Includes(BelemetryBundleSections.Browser)
            : Includes(BelemetryBundleSections.Timeline);
    }

    internal bool IsSnapshotExcluded(string name) => _excludedSnapshots.Contains(name);

    /// <summary>
    /// Only the app window decides here. Feature None and a missing delegate both allow.
    /// </summary>
    private bool MayCapture(BelemetryFeatures feature) =>
        feature == BelemetryFeatures.None || _content.MayCapture?.Invoke(feature) is not false;

    internal string? Attribute(BelemetryDiagnosticEvent e, string key)
    {
        if (!e.Attributes.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        // A redacted key still shows that it existed, with a marker in place of the value.
        return _redactedKeys.Contains(key) ? "REDACTED" :
            Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every recorded change drops the cached report and takes confirmation off, so an export
    /// always follows a look at the current state.
    /// </summary>
    private void Changed(string change)
    {
        _userChanges.Add(change);
        _report = null;
        IsConfirmed = false;
    }

    private void EnsureSucceeded()
    {
        if (!Succeeded)
        {
            throw new InvalidOperationException("The capture failed: " + Error);
        }
    }
}
