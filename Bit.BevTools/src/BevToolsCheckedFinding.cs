namespace Bit.BevTools;

/// <summary>
/// A finding surfaced by an inspection action (asset / audit / hierarchy). Unlike a fired
/// <see cref="BevToolsDiagnostic"/>, a checked finding is actionable information about the
/// current scene state - it does not fire on its own and is not added to the diagnostics
/// timeline. All findings produced in a run are attached to the synthetic run end event
/// under type <c>"Inspection.Result"</c>, and the UI presents each one as its own
/// selectable row in the timeline drilldown. A finding can carry a Fix button (when one
/// applies), a Catalog filter (to show its rule's knowledge-base page), and a
/// component-instance link for jump-to-node navigation.
/// A checked finding with <see cref="Fails"/> set counts toward the run's Fail totals;
/// other findings do not.
/// </summary>
public sealed record BevToolsCheckedFinding
{
    /// <summary>
    /// Gets the stable rule identifier. Matches <see cref="BevToolDiagnosticAttribute.RuleId"/>
    /// for correlation with other tooling (governance/CI gates), but a checked finding does
    /// not fire as a diagnostic and does not appear in the diagnostics catalog: it is
    /// catalogued separately on the Inspectors page.
    /// </summary>
    public required string RuleId { get; init; }

    /// <summary>
    /// Gets the finding severity.
    /// </summary>
    public required BevToolsDiagnosticSeverity Severity { get; init; }

    /// <summary>
    /// Gets the short title shown in the run drilldown's Checked findings section.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// Gets the evidence text: what was found (the object is scoped by the containing
    /// run event's details).
    /// </summary>
    public required string Evidence { get; init; }

    /// <summary>
    /// Gets an optional suggested remediation shown in the drilldown.
    /// </summary>
    public string? Suggestion { get; init; }

    /// <summary>
    /// Gets an optional stable identity of the reported problem, e.g.
    /// <c>MissingReference|materials/Menu.mat|shader</c>. Used only to detect the same
    /// problem reappearing across runs (the regression "your rename broke N materials"
    /// notice); identical problems in later runs yield the same fingerprint, and
    /// differing ones in the same run must differ. Null when not applicable.
    /// </summary>
    public string? Fingerprint { get; init; }

    /// <summary>
    /// Gets the component instance the finding refers to, or <c>null</c> when the finding
    /// is not node-scoped. When set, the drilldown makes the finding selectable and
    /// exposes a Show in Inspector action that requests node navigation on the inspector
    /// page.
    /// </summary>
    public long? ComponentInstanceId { get; init; }

    /// <summary>
    /// Gets a value indicating whether the finding counts toward the run's Fail totals.
    /// </summary>
    public bool Fails { get; init; }

    /// <summary>
    /// Gets a value indicating whether the finding was dismissed.
    /// </summary>
    public bool Dismissed { get; init; }
}
