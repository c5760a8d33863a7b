using System.Linq;
namespace Bit.BevTools;

/// <summary>
/// One outbound request made while the host page prerendered, as listed in
/// <see cref="BevToolsPrerenderSummary.Requests"/>.
/// </summary>
/// <param name="Method">HTTP method, e.g. <c>GET</c>.</param>
/// <param name="Url">Path (and query) the request targeted on the prerendered origin.</param>
/// <param name="StatusCode">Response status code, if a response came back at all.</param>
/// <param name="DurationMs">Round-trip time in milliseconds.</param>
/// <param name="Error">The exception message when the request failed without a response.</param>
public sealed record BevToolsPrerenderRequest(string? Method, string? Url, int? StatusCode, double? DurationMs, string? Error);

/// <summary>
/// What BevTools observed while the host page prerendered: which Blazor components initialized,
/// which outbound requests were made, and how many component renders happened. Built by
/// <see cref="From"/> from a session that just finished prerendering and carried to the browser
/// under <see cref="StateKey"/>.
/// </summary>
/// <remarks>
/// Carried across the prerender/hydrate boundary in its <em>raw</em> form (durations as numbers,
/// request method and URL) so the browser can compute duplicates and display text itself.
/// </remarks>
public sealed class BevToolsPrerenderSummary
{
    /// <summary>
    /// The <see cref="Microsoft.AspNetCore.Components.PersistentComponentState"/> key under which the
    /// summary crosses from the prerendered HTML to the hydrated page.
    /// </summary>
    public const string StateKey = "bit-bevtools:prerender";

    /// <summary>Cap on the number of components listed individually — the rest are only counted.</summary>
    private const int MaxComponents = 10;

    /// <summary>Cap on captured requests; indications should flag the full count beyond this.</summary>
    private const int MaxRequests = 50;

    /// <summary>Cap on captured error messages.</summary>
    private const int MaxErrors = 20;

    /// <summary>When the summary was captured (UTC) — i.e. when the prerender finished.</summary>
    public DateTimeOffset At { get; set; }

    /// <summary>The path (and query) that was prerendered.</summary>
    public string? Path { get; set; }

    /// <summary>How long the whole prerender pass took, in milliseconds.</summary>
    public double DurationMs { get; set; }

    /// <summary>Number of application components that initialized.</summary>
    public int Components { get; set; }

    /// <summary>Number of component render operations performed while prerendering.</summary>
    public int Renders { get; set; }

    /// <summary>Raw total render time, in milliseconds (3 decimal places).</summary>
    public double RenderMs { get; set; }

    /// <summary>Display name of the render mode used, e.g. <c>InteractiveServer</c>; null for SSR.</summary>
    public string? RenderMode { get; set; }

    /// <summary>The slowest components that rendered, capped at <see cref="MaxComponents"/> — the rest are only counted in <see cref="Components"/>. Ordered by <see cref="BevToolsPrerenderComponent.TotalRenderMs"/>.</summary>
    public System.Collections.Generic.List<BevToolsPrerenderComponent> Slowest { get; set; } = new();

    /// <summary>Outbound requests made, capped at 50, in the order they were made. Indications should flag the full count beyond that.</summary>
    public System.Collections.Generic.List<BevToolsPrerenderRequest> Requests { get; set; } = new();

    /// <summary>Error messages the session recorded, capped at 20.</summary>
    public System.Collections.Generic.List<string> Errors { get; set; } = new();

    /// <summary>
    /// Builds a summary from a session that just finished prerendering.
    /// </summary>
    internal static BevToolsPrerenderSummary From(BevToolsSession session, string path, string? renderMode)
    {
        // BevTools' own components would always top the list, say nothing about the page being
        // prerendered, and would make the component count include BevTools itself.
        var app = session.Components.All.Where(c => !c.IsBevTools && !c.IsHidden).ToArray();

        // The timestamp and duration both read the clock at build time, so DurationMs runs from
        // session start to this call. For example, a session started 812.3456 ms earlier yields
        // DurationMs 812.35. Slowest skips components that never rendered, so it can hold fewer
        // than ten entries even when Components is larger. Requests keeps the first fifty in
        // snapshot order, and Errors keeps the first twenty, each shown as the short type name, a
        // colon, then the message.
        return new BevToolsPrerenderSummary
        {
            At = DateTimeOffset.UtcNow,
            Path = path,
            DurationMs = Math.Round((DateTimeOffset.UtcNow - session.StartedAt).TotalMilliseconds, 2),
            Components = app.Length,
            // The raw totals, not display strings — any formatting happens where it is rendered, and
            // rounding here keeps the embedded state free of float-noise decimals.
            Renders = app.Sum(c => c.RenderCount),
            RenderMs = Math.Round(app.Sum(c => c.TotalRenderMs), 3),
            Slowest = app.Where(c => c.RenderCount > 0).OrderByDescending(c => c.TotalRenderMs).Take(MaxComponents)
                .Select(c => new BevToolsPrerenderComponent(c.DisplayName, c.RenderCount, Math.Round(c.TotalRenderMs, 3))).ToList(),
            Requests = session.Http.Snapshot().Take(MaxRequests)
                .Select(r => new BevToolsPrerenderRequest(r.Method, r.Url, r.StatusCode, r.DurationMs is { } d ? Math.Round(d, 2) : null, r.Error)).ToList(),
            Errors = session.Errors.Snapshot().Take(MaxErrors).Select(e => $"{BevToolsErrorCenter.ShortTypeName(e.ExceptionType)}: {e.Message}").ToList(),
            RenderMode = renderMode,
        };
    }

    /// <summary>
    /// The request signature duplicates are counted by — the method and the origin-less URL.
    /// </summary>
    internal static string Signature(string? method, string? url) => (method ?? "") + " " + BevToolsHttpMessageHandler.StripOrigin(url);
}
