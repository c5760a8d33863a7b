using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

/// <summary>
/// The scan kinds the pages show and the words of a finding, looked up by its key.
/// </summary>
public static class ScanFindings
{
    /// <summary>
    /// The kinds shown, in the order the pages list them.
    /// </summary>
    public static readonly ProjectScanKind[] AvailableKinds =
    [
        ProjectScanKind.Security,
        ProjectScanKind.Performance,
        ProjectScanKind.DomainAndCertificate,
        ProjectScanKind.Seo,
        ProjectScanKind.Accessibility,
    ];

    /// <summary>
    /// The kinds a project card shows one by one; the rest are summed up as "more".
    /// </summary>
    public static bool IsMainKind(ProjectScanKind kind)
        => kind is ProjectScanKind.Security or ProjectScanKind.Performance or ProjectScanKind.DomainAndCertificate;

    /// <summary>
    /// The finding's title, why it matters and its fix, or `null` when the resources hold no words for its key.
    /// </summary>
    public static (string Title, string Why, string Fix)? Localize(IStringLocalizer localizer, ProjectScanFindingDto finding)
    {
        if (string.IsNullOrEmpty(finding.Key)) return null;
        var title = localizer[$"MonitoringFinding{finding.Key}"];
        if (title.ResourceNotFound) return null;
        return (title, localizer[$"MonitoringFinding{finding.Key}Why"], localizer[$"MonitoringFinding{finding.Key}Fix"]);
    }
}

/// <summary>
/// The prompts copied for an AI coding agent to fix scan findings.
/// </summary>
public static class ScanPrompts
{
    public static string For(string? address, ProjectScanKind kind, ProjectScanFindingDto finding)
        => $"A {kind} scan of {address} found \"{finding.Key}\" ({finding.Severity}){Where(finding)}. Find the cause in this code base and fix it.";

    public static string ForAll(string? address, IEnumerable<(ProjectScanKind Kind, ProjectScanFindingDto Finding)> findings)
        => $"Scans of {address} found these issues, most urgent first. Find the cause of each in this code base and fix it:\n"
           + string.Join("\n", findings.Select(item => $"- {item.Kind}: \"{item.Finding.Key}\" ({item.Finding.Severity}){Where(item.Finding)}"));

    private static string Where(ProjectScanFindingDto finding) => finding.Where.Length == 0 ? "" : " at " + string.Join(", ", finding.Where);
}
