using System.Globalization;
using System.Text;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using static Bit.Fabric.Server.ProjectMonitor;

namespace Bit.Fabric.Server;

/// <summary>
/// The monthly SLA report of a project (in the project's time zone), from the spans its home
/// page was down or slow, weighed by the SLA settings; and its CSV and PDF forms.
/// </summary>
public static class SlaReports
{
    public static ProjectSlaReportDto Report(ProjectState state, int? year, int? month)
    {
        var zone = TimeZoneInfo.TryFindSystemTimeZoneById(state.Settings.TimeZoneId ?? "", out var found) ? found : TimeZoneInfo.Utc;
        var now = DateTimeOffset.UtcNow;
        var local = TimeZoneInfo.ConvertTime(now, zone);
        int y = year ?? local.Year, m = month ?? local.Month;
        var (from, to) = MonthOf(zone, y, m);
        var sla = state.Sla;
        var app = Row(state, "app", state.Settings.Name, from, to);
        var total = (to - from).TotalMinutes;
        var budget = total * (100 - sla.TargetPercent) / 100;

        return new()
        {
            Year = y,
            Month = m,
            IsCurrent = from <= now && now < to,
            TimeZoneId = zone.Id,
            App = app,
            Parts = [Row(state, HomeCheckKey, HomeCheckTitle, from, to)],
            Months = [.. Enumerable.Range(0, 12).Reverse().Select(back =>
            {
                var first = new DateTime(y, m, 1).AddMonths(-back);
                var (start, end) = MonthOf(zone, first.Year, first.Month);
                return new ProjectSlaMonthDto { Year = first.Year, Month = first.Month, Availability = Row(state, "app", null, start, end).Availability };
            })],
            Maintenance = [.. state.Windows.Where(w => w.RepeatsWeekly || (w.StartsAt < to && w.EndsAt > from))],
            BudgetMinutes = budget,
            LeftMinutes = budget - app.WeightedMinutes,
            NoDataMinutes = state.Rounds.Count == 0 ? app.CountedMinutes : 0,
            NotWatchedMinutes = Math.Max(0, (Min(Min(state.Project.CreatedOn, to), now) - from).TotalMinutes),
            Credit = app.Availability is { } availability ? sla.Credits.Where(c => availability < c.BelowPercent).MaxBy(c => c.CreditPercent) : null,
        };

        ProjectSlaRowDto Row(ProjectState state, string key, string? title, DateTimeOffset start, DateTimeOffset end)
        {
            var periods = PeriodsOf(state);
            var counted = Math.Max(0, (Min(end, now) - Max(start, state.Project.CreatedOn)).TotalMinutes);
            var down = MinutesOf(periods, ProjectHealth.Down, start, end, now);
            var degraded = MinutesOf(periods, ProjectHealth.Degraded, start, end, now);
            var weighted = down + degraded * sla.DegradedWeight;
            return new()
            {
                Key = key,
                Title = title,
                Availability = counted > 0 && state.Rounds.Count > 0 ? 100 - 100 * weighted / counted : null,
                CountedMinutes = counted,
                DownMinutes = down,
                DegradedMinutes = degraded,
                WeightedMinutes = weighted,
            };
        }
    }

    private static (DateTimeOffset From, DateTimeOffset To) MonthOf(TimeZoneInfo zone, int year, int month)
    {
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        return (new DateTimeOffset(start, zone.GetUtcOffset(start)).ToUniversalTime(), new DateTimeOffset(end, zone.GetUtcOffset(end)).ToUniversalTime());
    }

    public static string[] Lines(ProjectSlaReportDto report, string? projectName) =>
    [
        $"SLA report {report.Year:D4}-{report.Month:D2} ({report.TimeZoneId}): {projectName}",
        "part,availability_percent,counted_minutes,down_minutes,degraded_minutes,weighted_minutes",
        .. new[] { report.App }.Concat(report.Parts).Select(row => string.Join(',', Csv(row.Title ?? row.Key ?? ""),
            row.Availability?.ToString("0.###", CultureInfo.InvariantCulture) ?? "",
            Number(row.CountedMinutes), Number(row.DownMinutes), Number(row.DegradedMinutes), Number(row.WeightedMinutes))),
    ];

    public static string Csv(string value) => value.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? $"\"{value.Replace("\"", "\"\"")}\"" : value;

    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A one-page PDF (PDF 1.4, Helvetica) showing the lines; characters outside Latin-1 show as '?'.
    /// </summary>
    public static byte[] Pdf(string[] lines)
    {
        static string Escape(string line) => new([.. line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Select(c => c > 255 ? '?' : c)]);
        var text = "BT /F1 11 Tf 14 TL 50 790 Td " + string.Join(" ", lines.Select(line => $"({Escape(line)}) '")) + " ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
