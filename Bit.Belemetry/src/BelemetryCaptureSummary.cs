/*
 * Turns a capture and its gathered content into per-section status rows and into sentences about
 * what is missing or limited. Sections works out item and omitted counts for each bundle section
 * from the content's events, exception groups, components and snapshots. It then passes them to
 * Section, which maps counts to an excluded, empty, truncated or included status. Missing gathers
 * unavailability notes, omission counts, readable drop reasons and the number of preview changes.
 * Both methods read the capture's include and export choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Bit.Belemetry;

/// <summary>
/// Human-readable accounting of a capture: which sections are present, which are empty, and which are
/// truncated (with why).
/// </summary>
internal static class BelemetryCaptureSummary
{
    /// <summary>Builds one <see cref="BelemetryBundleSection"/> per bundle section, in order.</summary>
    public static List<BelemetryBundleSection> Sections(BelemetryDiagnosticCapture capture, BelemetryCaptureContent content)
    {
        // Events are split by source so the timeline row counts only non-browser events and the
        // browser row only browser ones; browserEvents is the remainder, so the two always add up
        // to the total.
        var nonBrowserEvents = content.Events.Count(e => e.Source != BelemetryDiagnosticSource.Browser);
        var browserEvents = content.Events.Count - nonBrowserEvents;
        // Only exported events count as items, and the count is zero when the section is left out.
        // For example, 10 non-browser events with 7 exported give 7 timeline items and 3 omitted,
        // before the limit, consent and lookback omissions are added.
        var timelineItems = capture.Includes(BelemetryBundleSections.Timeline)
            ? content.Events.Count(e => e.Source != BelemetryDiagnosticSource.Browser && capture.IsExported(e)) : 0;
        var browserItems = capture.Includes(BelemetryBundleSections.Browser)
            ? content.Events.Count(e => e.Source == BelemetryDiagnosticSource.Browser && capture.IsExported(e)) : 0;
        // Rows come out in a fixed order. The browser and snapshot rows bypass Section with a
        // fixed status when they were not requested or the browser script was unreachable.
        // Snapshots fall back to excluded only when none exist at all. A snapshot counts as
        // omitted when it was not captured or its name is excluded.
        return
        [
            Section(capture, BelemetryBundleSections.Release, content.Release is not null ? 1 : 0, 0),
            Section(capture, BelemetryBundleSections.Exceptions, content.Groups.Count, 0),
            Section(capture, BelemetryBundleSections.Timeline, timelineItems,
                nonBrowserEvents - timelineItems + content.LimitOmitted + content.ConsentOmitted + content.LookbackOmitted,
                content.LimitOmitted > 0 ? $"{content.LimitOmitted} older events left out at the bundle size limit" : null),
            content.BrowserRequested == false
                ? new BelemetryBundleSection(BelemetryBundleSections.Browser, "excluded", 0, 0, "not requested")
                : content.BrowserAvailable == false
                    ? new BelemetryBundleSection(BelemetryBundleSections.Browser, "unavailable", 0, 0, "the browser script was not reachable")
                    : Section(capture, BelemetryBundleSections.Browser, browserItems, browserEvents - browserItems),
            Section(capture, BelemetryBundleSections.Components, content.Components.Count, 0,
                content.ComponentProvider is null ? "component hierarchy unavailable (no IBelemetryComponentContextProvider)" : null),
            content.SnapshotsRequested == false && content.Snapshots.Count == 0
                ? new BelemetryBundleSection(BelemetryBundleSections.Snapshots, "excluded", 0, 0, "not requested")
                : Section(capture, BelemetryBundleSections.Snapshots,
                    content.Snapshots.Count(s => s.Status == BelemetrySnapshotStatus.Captured && !capture.IsSnapshotExcluded(s.Name)),
                    content.Snapshots.Count(s => s.Status != BelemetrySnapshotStatus.Captured || capture.IsSnapshotExcluded(s.Name))),
            Section(capture, BelemetryBundleSections.Description,
                capture.Includes(BelemetryBundleSections.Description) && capture.Description is not null ? 1 : 0, 0),
        ];
    }

    private static BelemetryBundleSection Section(BelemetryDiagnosticCapture capture, BelemetryBundleSections section,
        int items, int omitted, string? note = null)
    {
        // A section the capture leaves out reports zero items and folds everything into omitted,
        // so 4 items and 2 omitted become 0 and 6. Any caller note is replaced.
        if (!capture.Includes(section))
        {
            return new BelemetryBundleSection(section, "excluded", 0, items + omitted, "excluded in the preview");
        }
        // Zero items reads as empty even when some were omitted. Truncated needs at least one item
        // and one omission, such as 3 and 1.
        var status = items == 0 ? "empty" : omitted > 0 ? "truncated" : "included";
        return new BelemetryBundleSection(section, status, items, omitted, note);
    }

    /// <summary>
    /// What was missing or limited — including why — for the manifest's <c>missing</c> list. Drop reasons
    /// are rendered readably.
    /// </summary>
    public static List<string> Missing(BelemetryDiagnosticCapture capture, BelemetryCaptureContent content)
    {
        // Starts from a copy of the unavailability notes, so adding to the result leaves
        // content.Unavailable as it was.
        var missing = new List<string>(content.Unavailable);
        if (content.ConsentOmitted > 0)
        {
            missing.Add($"{content.ConsentOmitted} events of features the user has not granted were left out (consent).");
        }
        if (content.LookbackOmitted > 0)
        {
            missing.Add($"{content.LookbackOmitted} events older than the capture's lookback were left out.");
        }
        if (content.LimitOmitted > 0)
        {
            // Invariant culture keeps the byte limit free of locale-specific digit grouping or
            // separators.
            missing.Add($"{content.LimitOmitted} older events were left out at the bundle size limit ({content.Options.MaxBundleBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)} bytes).");
        }
        // Reasons are sorted ordinally so the output order is stable. Unrecognised reasons map to
        // null and are skipped below.
        foreach (var (reason, count) in content.Dropped.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var why = reason switch
            {
                "activity_limit" => "older activity events were evicted from the timeline (MaxEvents)",
                "failure_limit" => "older failure events were evicted from the timeline (MaxFailureEvents)",
                "memory_limit" => "events were evicted at the timeline's memory budget (MaxMemoryBytes)",
                "consent_revoked" => "events were purged when the user revoked consent",
                "exception_group_limit" => "exception groups were forgotten (MaxExceptionGroups)",
                "snapshot_size_limit" => "snapshots were left out at the bundle size limit (MaxBundleBytes)",
                "browser.capacity" => "older browser events were evicted from the browser timeline (BrowserMaxEvents)",
                "browser.malformed" => "browser events could not be read",
                _ => (string?)null,
            };
            if (why is not null)
            {
                missing.Add($"{count.ToString(System.Globalization.CultureInfo.InvariantCulture)} {why}.");
            }
        }
        // Adds the note only when at least one component exists and none has ancestors. With an
        // empty list All would be true, so the count check keeps the note out.
        if (content.Components.All(c => c.Ancestors is null) && content.Components.Count > 0)
        {
            missing.Add("The component hierarchy is unavailable: Belemetry names component types from the framework's diagnostics only (BevTools adds the tree).");
        }
        if (capture.UserChanges.Count > 0)
        {
            missing.Add($"The user narrowed the bundle in the preview ({capture.UserChanges.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} changes, listed in the manifest).");
        }
        return missing;
    }
}
