/*
 * Declares the record that describes one bundle section, and the mutable content object filled in
 * during a single diagnostic capture. That object holds the events, exception groups, components
 * and snapshots gathered for the capture. It also records the consent state and the counts omitted
 * for consent, limit or lookback reasons. MayCapture and MayCaptureBrowser let callers check a
 * feature before adding data. Drop reasons add up in Dropped through AddDropped, and NewId creates
 * the random capture identifier.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

/// <summary>One complete diagnostic bundle section and its count/status metadata.</summary>
public sealed record BelemetryBundleSection(
    BelemetryBundleSections Section, string Status, int Items, int Omitted, string? Note);

internal sealed class BelemetryCaptureContent
{
    public required string Id { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required BelemetryCaptureTrigger Trigger { get; init; }
    public required BelemetryDiagnosticsOptions Options { get; init; }
    public BelemetryDiagnosticSanitizer? Sanitizer { get; init; }
    public BelemetryHostKind Host { get; init; }
    public string? Description { get; set; }
    public BelemetryReleaseInfo? Release { get; set; }
    public BelemetryDiagnosticEvent? Subject { get; set; }
    public List<BelemetryDiagnosticEvent> Events { get; set; } = [];
    public List<BelemetryExceptionGroup> Groups { get; set; } = [];
    public List<BelemetryComponentInfo> Components { get; set; } = [];
    public List<BelemetryDiagnosticSnapshot> Snapshots { get; set; } = [];
    public bool SnapshotsRequested { get; set; }
    public bool BrowserRequested { get; set; }
    public bool BrowserAvailable { get; set; }
    public Dictionary<string, int> Dropped { get; } = new(StringComparer.Ordinal);
    public List<string> Unavailable { get; } = [];
    public HashSet<string> BrowserGroups { get; } = new(StringComparer.Ordinal);
    public string? ComponentProvider { get; set; }
    public BelemetryFeatures Granted { get; set; }
    public bool ConsentDecided { get; set; }
    public int ConsentOmitted { get; set; }
    public int LimitOmitted { get; set; }
    public int LookbackOmitted { get; set; }
    public Func<BelemetryFeatures, bool>? MayCapture { get; init; }
    public Func<BelemetryFeatures, bool>? MayCaptureBrowser { get; init; }

    public void AddDropped(string reason, int count)
    {
        // Zero and negative counts are ignored, so a reason only appears once something was
        // dropped. Repeated reasons add up: 2 and then 3 give 5.
        if (count <= 0) return;
        Dropped[reason] = Dropped.TryGetValue(reason, out var old) ? old + count : count;
    }

    /// <summary>
    /// Eight cryptographically random bytes become 16 lowercase hex characters.
    /// </summary>
    public static string NewId() => Convert.ToHexStringLower(
        System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
}
