using System.Globalization;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Server;

/// <summary>
/// The other ways to follow a status page (api/v1/PublicStatus/{kind}/{slug}): RSS and Atom feeds
/// of its incidents, an iCalendar of its maintenance windows, the status badge (SVG) and the embed script.
/// </summary>
public static class StatusFeeds
{
    public static (string Content, string ContentType)? Render(string kind, PublicStatusDto status, string pageUrl) => kind switch
    {
        "Rss" => (new XDocument(new XElement("rss", new XAttribute("version", "2.0"), new XElement("channel",
            new XElement("title", status.Name), new XElement("link", pageUrl), new XElement("description", $"Incidents of {status.Name}"),
            Incidents(status).Select(i => new XElement("item", new XElement("title", i.Title), new XElement("link", pageUrl), new XElement("guid", new XAttribute("isPermaLink", "false"), i.Id),
                new XElement("pubDate", i.StartedAt.ToString("r", CultureInfo.InvariantCulture)), new XElement("description", Text(i))))))).ToString(), "application/rss+xml"),
        "Atom" => (Atom(status, pageUrl).ToString(), "application/atom+xml"),
        "Calendar" => (Calendar(status), "text/calendar"),
        "Badge" => (Badge(status), "image/svg+xml"),
        "Embed" => ($"document.currentScript.insertAdjacentHTML('afterend', {System.Text.Json.JsonSerializer.Serialize($"<a href=\"{pageUrl}\">{WebUtility.HtmlEncode(status.Name)}: {StateText(status)}</a>")});", "text/javascript"),
        _ => null,
    };

    private static IEnumerable<PublicIncidentDto> Incidents(PublicStatusDto status) => status.Active.Concat(status.History).DistinctBy(i => i.Id).OrderByDescending(i => i.StartedAt);

    private static string Text(PublicIncidentDto incident) => string.Join("\n", incident.Updates.Select(u => $"{u.Phase}: {u.Text}"));

    private static XDocument Atom(PublicStatusDto status, string pageUrl)
    {
        XNamespace atom = "http://www.w3.org/2005/Atom";
        var incidents = Incidents(status).ToArray();
        return new(new XElement(atom + "feed",
            new XElement(atom + "title", status.Name), new XElement(atom + "id", pageUrl), new XElement(atom + "link", new XAttribute("href", pageUrl)),
            new XElement(atom + "updated", (incidents.Select(i => i.Updates.FirstOrDefault()?.At ?? i.StartedAt).DefaultIfEmpty(status.WatchedSince).Max()).ToString("O")),
            incidents.Select(i => new XElement(atom + "entry", new XElement(atom + "title", i.Title), new XElement(atom + "id", "urn:uuid:" + i.Id),
                new XElement(atom + "updated", (i.Updates.FirstOrDefault()?.At ?? i.StartedAt).ToString("O")), new XElement(atom + "link", new XAttribute("href", pageUrl)),
                new XElement(atom + "content", Text(i))))));
    }

    private static string Calendar(PublicStatusDto status)
    {
        static string At(DateTimeOffset at) => at.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        static string Escape(string? text) => (text ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\n", "\\n");
        var calendar = new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//Fabric stand-in//Status//EN\r\n");
        foreach (var window in status.Maintenance)
        {
            calendar.Append($"BEGIN:VEVENT\r\nUID:{At(window.StartsAt)}-{Math.Abs(Escape(window.Title).GetHashCode())}@fabric\r\nDTSTAMP:{At(DateTimeOffset.UtcNow)}\r\n");
            calendar.Append($"DTSTART:{At(window.StartsAt)}\r\nDTEND:{At(window.EndsAt)}\r\nSUMMARY:{Escape($"{status.Name}: {window.Title}")}\r\n");
            if (window.RepeatsWeekly) calendar.Append("RRULE:FREQ=WEEKLY\r\n");
            calendar.Append("END:VEVENT\r\n");
        }
        return calendar.Append("END:VCALENDAR\r\n").ToString();
    }

    private static string StateText(PublicStatusDto status) => status.InMaintenance ? "maintenance" : status.State switch
    {
        ProjectHealth.Healthy => "operational",
        ProjectHealth.Degraded => "degraded",
        ProjectHealth.Unknown or ProjectHealth.NoData => "no data",
        _ => "down",
    };

    private static string Badge(PublicStatusDto status)
    {
        var text = StateText(status);
        var color = text switch { "operational" => "#2e7d32", "degraded" or "maintenance" => "#ed6c02", "no data" => "#757575", _ => "#d32f2f" };
        var width = 50 + 7 * text.Length;
        return $"""<svg xmlns="http://www.w3.org/2000/svg" width="{width}" height="20" role="img" aria-label="status: {text}"><rect width="50" height="20" fill="#555"/><rect x="50" width="{width - 50}" height="20" fill="{color}"/><g fill="#fff" font-family="Verdana,sans-serif" font-size="11"><text x="6" y="14">status</text><text x="56" y="14">{text}</text></g></svg>""";
    }
}
