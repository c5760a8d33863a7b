namespace Bit.BevTools;

/// <summary>Controls the detail and the size of a session export. All sections are included by default.</summary>
public sealed class BevToolsSessionExportOptions
{
    /// <summary>Include the timeline of events (render batches, lifecycle, UI events, interop).</summary>
    public bool IncludeTimeline { get; set; } = true;

    /// <summary>
    /// Include the <see cref="BevToolsEvent.Data"/> payload of individual events (messages, locations, callback
    /// arguments). This is the part most apps want to share; disable it for a shorter, data-free export. Event
    /// data is redacted by the application's registered <see cref="IBevToolsRedactor"/>s.
    /// </summary>
    public bool IncludeEventData { get; set; } = true;

    /// <summary>Include JavaScript interop call records, with their argument and result diagnostics.</summary>
    public bool IncludeInteropCalls { get; set; } = true;

    /// <summary>Include component state snapshots over their whole history (up to the per-component retention limit).</summary>
    public bool IncludeStateHistory { get; set; } = true;

    /// <summary>Include the profiling aggregations: component render profiles, bottlenecks and findings.</summary>
    public bool IncludeProfile { get; set; } = true;

    /// <summary>Include records of components that were disposed during the session.</summary>
    public bool IncludeDisposedComponents { get; set; } = true;

    /// <summary>Include only timeline events with an id greater than this value; <c>null</c> for all of them.</summary>
    public long? TimelineAfterEventId { get; set; }

    /// <summary>
    /// Include only these top-level sections of the export: any of <c>session</c>, <c>profile</c>,
    /// <c>findings</c>, <c>bottlenecks</c>, <c>componentProfiles</c>, <c>components</c>, <c>renders</c>,
    /// <c>renderOutcomes</c>, <c>timeline</c>, <c>stateHistory</c>, <c>interop</c>. The Format version and the
    /// alarms are always included. <c>null</c> includes every section.
    /// </summary>
    public IReadOnlySet<string>? Sections { get; set; }

    /// <summary>
    /// A null set means no filter at all, while an empty set excludes every optional section.
    /// Matching is by exact, case-sensitive string only as far as the set's own comparer goes.
    /// </summary>
    internal bool Includes(string section) => Sections is null || Sections.Contains(section);

    /// <summary>
    /// Indent the resulting JSON for human reading (the default). Set this to <c>false</c> for the most compact
    /// output, which is useful for exports carrying a lot of event data.
    /// </summary>
    public bool Indented { get; set; } = true;
}
