/*
 * Turns monitoring scan enums and DTO fields into the localized labels, icon names, colors and CSS
 * tone classes that the monitoring pages display. Every member is a stateless static lookup. Most
 * pick a resource key with a switch and pass it to the supplied localizer, so an unlisted enum
 * value falls to the last arm instead of throwing. The Value overloads route both scan DTO shapes
 * into one formatter, and Trigger relies on ShortVersion to shorten deployment versions.
 */
using Bit.BlazorUI;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public static class ProjectScanWords
{

    /// <summary>
    /// Accessibility is the catch-all arm here, so any kind not listed gets the accessibility
    /// label.
    /// </summary>
    public static string KindName(IStringLocalizer localizer, ProjectScanKind kind) => localizer[kind switch
    {
        ProjectScanKind.Security => "MonitoringScanSecurity",
        ProjectScanKind.Seo => "MonitoringScanSeo",
        ProjectScanKind.DomainAndCertificate => "MonitoringScanDomainAndCertificate",
        ProjectScanKind.Performance => "MonitoringScanPerformance",
        _ => "MonitoringScanAccessibility"
    }];

    /// <summary>
    /// Here DomainAndCertificate is the catch-all arm instead, so unlisted kinds get its
    /// description.
    /// </summary>
    public static string KindAbout(IStringLocalizer localizer, ProjectScanKind kind) => localizer[kind switch
    {
        ProjectScanKind.Security => "MonitoringScanSecurityAbout",
        ProjectScanKind.Seo => "MonitoringScanSeoAbout",
        ProjectScanKind.Performance => "MonitoringScanPerformanceAbout",
        ProjectScanKind.Accessibility => "MonitoringScanAccessibilityAbout",
        _ => "MonitoringScanDomainAndCertificateAbout"
    }];

    /// <summary>
    /// Returns a raw icon name that is not localized; unlisted kinds and DomainAndCertificate share
    /// the certificate icon.
    /// </summary>
    public static string KindIcon(ProjectScanKind kind) => kind switch
    {
        ProjectScanKind.Security => "Shield",
        ProjectScanKind.Performance => "SpeedHigh",
        ProjectScanKind.Seo => "Search",
        ProjectScanKind.Accessibility => "AccessibilityChecker",
        _ => "Certificate"
    };

    public static string SeverityName(IStringLocalizer localizer, ScanFindingSeverity severity) => localizer[severity switch
    {
        ScanFindingSeverity.Urgent => "MonitoringScanUrgent",
        ScanFindingSeverity.Important => "MonitoringScanImportant",
        _ => "MonitoringScanImprovement"
    }];

    /// <summary>
    /// Improvement and any unlisted severity both render in Info color.
    /// </summary>
    public static BitColor SeverityColor(ScanFindingSeverity severity) => severity switch
    {
        ScanFindingSeverity.Urgent => BitColor.Error,
        ScanFindingSeverity.Important => BitColor.Warning,
        _ => BitColor.Info
    };

    public static string SeverityIcon(ScanFindingSeverity severity) => severity switch
    {
        ScanFindingSeverity.Urgent => "StatusErrorFull",
        ScanFindingSeverity.Important => "WarningSolid",
        _ => "Lightbulb"
    };

    /// <summary>
    /// Only a successful scan gets a verdict tone; a failed or null outcome, or a null or unknown
    /// verdict, yields tone-nodata.
    /// </summary>
    public static string Tone(ProjectScanOutcome? outcome, ProjectScanVerdict? verdict) => outcome == ProjectScanOutcome.Success
            ? verdict switch
            {
                ProjectScanVerdict.Healthy => "tone-ok",
                ProjectScanVerdict.Degraded => "tone-degraded",
                ProjectScanVerdict.Down => "tone-down",
                _ => "tone-nodata"
            }
            : "tone-nodata";

    public static string? Value(IStringLocalizer localizer, ProjectScanKind kind, ProjectScanOutcome? outcome, int? score, string? grade, DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        // A null or non-success outcome returns null, which callers can tell apart from the dash
        // shown for a missing expiry.
        if (outcome != ProjectScanOutcome.Success) return null;
        // Days are floored, so an expiry 2.9 days ahead shows 2; an expiry at or before now shows
        // the expired text. Kinds other than Security and DomainAndCertificate show the score in
        // the current culture, or null when the score is null.
        return kind switch
        {
            ProjectScanKind.Security => grade,
            ProjectScanKind.DomainAndCertificate => expiresAt is { } a ? (a > now ? localizer["MonitoringDurationDays", (int)Math.Floor((a - now).TotalDays)] : localizer["MonitoringScanExpired"]) : "—",
            _ => score?.ToString(System.Globalization.CultureInfo.CurrentCulture)
        };
    }

    /// <summary>
    /// Both DTO overloads forward the same fields, so summaries and full scans format identically.
    /// </summary>
    public static string? Value(IStringLocalizer localizer, ProjectScanDto scan, DateTimeOffset now)
        => Value(localizer, scan.Kind, scan.Outcome, scan.Score, scan.Grade, scan.ExpiresAt, now);

    public static string? Value(IStringLocalizer localizer, ProjectScanSummaryDto scan, DateTimeOffset now)
        => Value(localizer, scan.Kind, scan.Outcome, scan.Score, scan.Grade, scan.ExpiresAt, now);

    /// <summary>
    /// A deployment with a null or empty version uses the no-version message; any unlisted trigger
    /// reads as connected.
    /// </summary>
    public static string Trigger(IStringLocalizer localizer, ProjectScanDto scan) => scan.Trigger switch
    {
        ProjectScanTrigger.Deployment => scan.ApplicationVersion is { Length: > 0 } version
            ? localizer["MonitoringScanTriggerDeployment", ShortVersion(version)]
            : localizer["MonitoringScanTriggerDeploymentNoVersion"],
        ProjectScanTrigger.Scheduled => localizer["MonitoringScanTriggerWeekly"],
        ProjectScanTrigger.Manual => localizer["MonitoringScanTriggerManual"],
        _ => localizer["MonitoringScanTriggerConnected"]
    };

    public static string ShortVersion(string version)
    {
        // Splitting at the first '+' only means "1.4.0+abc1234def" gives build "abc1234def", which
        // is cut to "abc1234".
        var parts = version.Split('+', 2);
        // Without a '+' or with nothing after it, the whole version is returned unchanged.
        if (parts.Length != 2 || parts[1].Length == 0) return version;
        var build = parts[1];
        return build[..Math.Min(7, build.Length)];
    }

    /// <summary>
    /// Falls back from the localized title to the raw key and then to an empty string, so the
    /// result is never null.
    /// </summary>
    public static string Title(IStringLocalizer localizer, ProjectScanFindingDto finding)
        => ScanFindings.Localize(localizer, finding)?.Title ?? finding.Key ?? "";
}
