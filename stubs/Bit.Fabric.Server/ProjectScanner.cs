using System.Text.RegularExpressions;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Server;

/// <summary>
/// The scans of a project, made from one fetch of its home page: speed (how fast it answered),
/// security (the protective response headers), SEO and accessibility (what the HTML holds), and
/// the domain (whether it is served over HTTPS).
/// </summary>
public static partial class ProjectScanner
{
    public static readonly ProjectScanKind[] Kinds = [ProjectScanKind.Performance, ProjectScanKind.Security, ProjectScanKind.Seo, ProjectScanKind.Accessibility, ProjectScanKind.DomainAndCertificate];

    public static IEnumerable<ProjectScanDto> Latest(ProjectState state)
        => state.Scans.Where(s => s.FinishedAt is not null).GroupBy(s => s.Kind).Select(g => g.MaxBy(s => s.RequestedAt)!);

    public static ProjectScanDto[] Run(ProjectMonitor.Fetched page, ProjectScanTrigger trigger, DateTimeOffset requestedAt, int slowMs)
        => [.. Kinds.Select(kind => Scan(kind, page, trigger, requestedAt, slowMs))];

    private static ProjectScanDto Scan(ProjectScanKind kind, ProjectMonitor.Fetched page, ProjectScanTrigger trigger, DateTimeOffset requestedAt, int slowMs)
    {
        var scan = new ProjectScanDto { Id = Guid.NewGuid(), Kind = kind, Trigger = trigger, RequestedAt = requestedAt, StartedAt = requestedAt, FinishedAt = DateTimeOffset.UtcNow };
        if (page.IsSuccess is false)
        {
            scan.Outcome = ProjectScanOutcome.Unreachable;
            scan.Verdict = ProjectScanVerdict.Down;
            return scan;
        }

        var html = page.Html;
        var path = page.Address.AbsolutePath;
        var findings = new List<ProjectScanFindingDto>();
        void Find(string key, ScanFindingSeverity severity, params string[] where) => findings.Add(new() { Id = Guid.NewGuid(), Key = key, Severity = severity, Where = where });

        switch (kind)
        {
            case ProjectScanKind.Performance:
                scan.Score = Math.Clamp(100 - (page.Ms - 200) * 100 / 4800, 0, 100);
                if (page.Ms > slowMs) Find("SlowHomePage", ScanFindingSeverity.Important, path);
                scan.Pages = [new() { Path = path, Device = ProjectScanDevice.Desktop, Score = scan.Score }];
                break;
            case ProjectScanKind.Security:
                string[] headers = page.Address.Scheme == "https"
                    ? ["Content-Security-Policy", "Strict-Transport-Security", "X-Content-Type-Options", "X-Frame-Options", "Referrer-Policy"]
                    : ["Content-Security-Policy", "X-Content-Type-Options", "X-Frame-Options", "Referrer-Policy"];
                foreach (var header in headers.Where(h => page.Headers.ContainsKey(h) is false))
                    Find("Missing" + header.Replace("-", ""), header is "Content-Security-Policy" or "Strict-Transport-Security" ? ScanFindingSeverity.Important : ScanFindingSeverity.Improvement, header);
                scan.Score = 100 * (headers.Length - findings.Count) / headers.Length;
                scan.Grade = scan.Score switch { 100 => "A", >= 75 => "B", >= 50 => "C", >= 25 => "D", _ => "F" };
                break;
            case ProjectScanKind.Seo:
                if (ProjectMonitor.TitleOf(html) is null) Find("MissingTitle", ScanFindingSeverity.Important, path);
                if (Regex.IsMatch(html, """<meta[^>]+name=["']description["']""", RegexOptions.IgnoreCase) is false) Find("MissingMetaDescription", ScanFindingSeverity.Improvement, path);
                if (HtmlLangRegex().IsMatch(html) is false) Find("MissingHtmlLang", ScanFindingSeverity.Improvement, path);
                if (Regex.IsMatch(html, "<h1[\\s>]", RegexOptions.IgnoreCase) is false) Find("MissingH1", ScanFindingSeverity.Improvement, path);
                scan.Score = 100 - 25 * findings.Count;
                break;
            case ProjectScanKind.Accessibility:
                if (HtmlLangRegex().IsMatch(html) is false) Find("MissingHtmlLang", ScanFindingSeverity.Important, path);
                var images = Regex.Matches(html, "<img\\b[^>]*>", RegexOptions.IgnoreCase).Select(m => m.Value).Where(img => Regex.IsMatch(img, "\\balt=", RegexOptions.IgnoreCase) is false).ToArray();
                if (images.Length > 0) Find("ImageWithoutAlt", ScanFindingSeverity.Important, [.. images.Take(5)]);
                scan.Score = Math.Max(0, 100 - (findings.Any(f => f.Key == "MissingHtmlLang") ? 30 : 0) - Math.Min(70, 10 * images.Length));
                break;
            default:
                if (page.Address.Scheme != "https") Find("NoHttps", ScanFindingSeverity.Urgent, page.Address.GetLeftPart(UriPartial.Authority));
                scan.Score = findings.Count == 0 ? 100 : 0;
                break;
        }

        scan.Findings = [.. findings];
        scan.UrgentCount = findings.Count(f => f.Severity is ScanFindingSeverity.Urgent);
        scan.ImportantCount = findings.Count(f => f.Severity is ScanFindingSeverity.Important);
        scan.ImprovementCount = findings.Count(f => f.Severity is ScanFindingSeverity.Improvement);
        scan.Outcome = ProjectScanOutcome.Success;
        scan.Verdict = scan.Score >= 90 && scan.UrgentCount == 0 ? ProjectScanVerdict.Healthy
            : scan.Score >= 50 ? ProjectScanVerdict.Warning
            : ProjectScanVerdict.Degraded;
        return scan;
    }

    [GeneratedRegex("<html[^>]+lang=[\"']?[a-z]", RegexOptions.IgnoreCase)]
    private static partial Regex HtmlLangRegex();
}
