/*
 * Renders the About/Diagnostics tab as a single scrolling view built straight into the render tree
 * from the current Session. The view has three stacked parts: a grid of overhead statistics, a
 * Session section of key/value details with action buttons, and a table listing each capability
 * with its status. Each statistic tile goes through Stat. Status labels come from Label, and the
 * framework instrumentation line comes from FrameworkDiagnostics. The buttons hand the session to
 * the clear, export and report routines, and no state of its own is kept between renders.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools;

/// <summary>
/// The "About / Diagnostics" tab: BevTools' own runtime info, diagnostics, and capability model.
/// </summary>
/// <remarks>
/// Renders the session's <see cref="BevToolsCapability"/> table, which states what the session
/// can and cannot observe, and why.
/// </remarks>
public class BevToolsAboutPanel : BevToolsTab
{
    /// <summary>Diagnostic summary of the framework's ActivitySource and meter instrumentation.</summary>
    private string FrameworkDiagnostics()
    {
        // The instrumentation flags come as a pair and are deconstructed, so each half can choose
        // "registered" or "missing" on its own.
        var (hasSource, hasMetrics) = Session.FrameworkInstrumentation;

        // Registration comes from the session, while the three "observed" flags are read from
        // static properties of BevToolsActivityObserver. A source can therefore show as registered
        // while its events show "no" if nothing has been observed yet.
        return
            $"ActivitySource {(hasSource ? "registered" : "missing")} · meters {(hasMetrics ? "registered" : "missing")} · observed: " +
            $"events {(BevToolsActivityObserver.HandleEventActivitiesObserved ? "yes" : "no")}, " +
            $"batch metrics {(BevToolsActivityObserver.BatchMetricsObserved ? "yes" : "no")}, " +
            $"lifecycle metrics {(BevToolsActivityObserver.LifecycleMetricsObserved ? "yes" : "no")}";
    }

    /// <summary>Human label for a capability status level.</summary>
    private static string Label(BevToolsCapabilityStatus status) => status switch
    {
        BevToolsCapabilityStatus.Available => "Available",
        BevToolsCapabilityStatus.Partial => "Partially available",
        BevToolsCapabilityStatus.RequiresInstrumentation => "Requires instrumentation",
        BevToolsCapabilityStatus.RequiresIntegration => "Requires app integration",
        BevToolsCapabilityStatus.RequiresRuntimeSupport => "Requires runtime support",
        BevToolsCapabilityStatus.NotReliable => "Not technically reliable",
        _ => "Not available"
    };

    /// <summary>One tile of the overhead grid: a value above its label.</summary>
    private static void Stat(RenderTreeBuilder builder, int sequence, object? value, string label)
    {
        // The region gives each tile its own sequence-number space, so the inner numbers 0–7 can
        // repeat across every call without confusing the renderer's diff; the caller's sequence
        // argument is what tells tiles apart.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-stat");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bev-stat-value");
        // The value is passed as an object, so numbers and preformatted strings are both accepted
        // and rendered as text.
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bev-stat-label");
        builder.AddContent(7, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every sequence number is a fixed literal tied to its source position, with gaps left between
    /// sections. Numbers inside the extension and capability loops repeat on every iteration, which
    /// the renderer allows for loop bodies.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The overhead snapshot is read once, so all the tiles in the grid render from the same
        // instance.
        var overhead = Session.Overhead;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-scroll");
        builder.AddAttribute(2, "style", "flex:1");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bev-stat-grid");
        // Tiles take sequences 5 through 13, and each one becomes the region number for that tile.
        Stat(builder, 5, BevToolsFmt.Ms(overhead.TotalMs), $"total BevTools CPU time in {BevToolsFmt.Num(overhead.UptimeSeconds)} s");
        Stat(builder, 6, $"{BevToolsFmt.Num(overhead.InstrumentationPerRenderMicroseconds)} µs",
            $"bookkeeping per app render ({overhead.AppRenderCount} renders, {BevToolsFmt.Ms(overhead.InstrumentationMs)} total)");
        Stat(builder, 7, BevToolsFmt.Ms(overhead.BevToolsRenderMs), $"BevTools UI rendering ({overhead.BevToolsRenderCount} renders)");
        Stat(builder, 8, BevToolsFmt.Ms(overhead.InspectionMs), "object inspection & state diffs");
        Stat(builder, 9, BevToolsFmt.Ms(overhead.DiagnosticsMs), "diagnostics rules");
        Stat(builder, 10, BevToolsFmt.Ms(overhead.TreeRefreshMs), "tree refresh");
        Stat(builder, 11, BevToolsFmt.Ms(overhead.PageMappingMs), "page mapping");
        // Shows the buffered count against the configured cap; for example, 240 timeline events
        // with MaxEvents of 1000 renders "240 / 1000".
        Stat(builder, 12, $"{Session.Timeline.Count} / {Session.Options.MaxEvents}", "events buffered");
        Stat(builder, 13, Session.Components.LiveCount,
            $"live application component instances ({Session.Components.TrackedCount} records tracked in total, incl. BevTools' own UI and recently disposed)");
        builder.CloseElement();

        // The notice appears only once component tracking has hit its limit; otherwise sequences
        // 20–25 are skipped entirely.
        if (Session.Components.IsTruncated)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "bev-empty");
            builder.AddContent(22, "Component tracking stopped at ");
            // Markup content keeps the code tag as HTML; AddContent would encode it as literal
            // text.
            builder.AddMarkupContent(23, "<code>MaxTrackedComponents</code> (");
            builder.AddContent(24, Session.Options.MaxTrackedComponents);
            builder.AddContent(25, "). The tree and profiler are incomplete; raise the limit or clear captured data.");
            builder.CloseElement();
        }

        // Session details and actions.
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "bev-section");
        builder.AddMarkupContent(32, "<div class=\"bev-section-title\">Session</div>");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "bev-section-body");

        builder.OpenElement(35, "dl");
        builder.AddAttribute(36, "class", "bev-kv");

        builder.AddMarkupContent(37, "<dt>Platform</dt>");
        builder.OpenElement(38, "dd");
        // A null platform shows as "unknown".
        builder.AddContent(39, Session.Platform ?? "unknown");
        builder.AddContent(40, " ");
        builder.AddContent(41, Session.IsInteractive ? "(interactive)" : "(static)");
        builder.AddContent(42, " ");
        // A null render mode renders an empty string, so only the interactive/static marker
        // remains after the platform.
        builder.AddContent(43, Session.RenderModeName == null ? "" : "· render mode " + Session.RenderModeName);
        builder.CloseElement();

        builder.AddMarkupContent(44, "<dt>Session</dt>");
        builder.OpenElement(45, "dd");
        builder.AddContent(46, "#");
        builder.AddContent(47, Session.Id);
        builder.AddContent(48, " started ");
        builder.AddContent(49, BevToolsFmt.Time(Session.StartedAt));
        builder.AddContent(50, " · ");
        builder.AddContent(51, BevToolsSessionResolver.LiveSessionCount);
        builder.AddContent(52, " live session(s) in this process");
        builder.CloseElement();

        builder.AddMarkupContent(53, "<dt>Framework</dt>");
        builder.OpenElement(54, "dd");
        builder.AddAttribute(55, "class", "bev-mono");
        // This reads the version of the assembly that defines ComponentBase, not the application's
        // own version.
        builder.AddContent(56, typeof(ComponentBase).Assembly.GetName().Version);
        builder.AddContent(57, " · ");
        builder.AddContent(58, RuntimeInformation.FrameworkDescription);
        builder.CloseElement();

        builder.AddMarkupContent(59, "<dt>Extensions</dt>");
        builder.OpenElement(60, "dd");
        // An empty extension list renders "none"; otherwise the names are joined with commas in
        // registry order.
        builder.AddContent(61, Session.Registry.ExtensionNames.Count == 0 ? "none" : string.Join(", ", Session.Registry.ExtensionNames));
        // Each extension load error becomes its own error chip inside the same definition cell,
        // after the names.
        foreach (var error in Session.Registry.ExtensionErrors)
        {
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "bev-chip bev-err");
            builder.AddContent(64, error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(65, "<dt>Shortcut</dt>");
        builder.OpenElement(66, "dd");
        builder.AddContent(67, Session.Options.Ui.ToggleShortcut);
        builder.AddContent(68, " toggles the panel · Ctrl+K opens search/commands");
        builder.CloseElement();

        builder.AddMarkupContent(69, "<dt>Enabled because</dt>");
        builder.OpenElement(70, "dd");
        builder.AddContent(71, Session.Registry.EnabledReason);
        builder.CloseElement();

        builder.AddMarkupContent(72, "<dt>Framework diagnostics</dt>");
        builder.OpenElement(73, "dd");
        builder.AddContent(74, FrameworkDiagnostics());
        builder.CloseElement();

        builder.AddMarkupContent(75, "<dt>Capture</dt>");
        builder.OpenElement(76, "dd");
        // While capture is paused, the text reports how long ago the pause began, using the
        // session's PausedAt.
        builder.AddContent(77, Session.IsCapturing
            ? "recording"
            : "paused " + BevToolsFmt.Ago(Session.PausedAt) + " — buffers are frozen; errors are still collected");
        builder.CloseElement();

        builder.CloseElement(); // dl

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "bev-diag-actions");
        builder.AddAttribute(80, "style", "margin-top:6px");

        builder.OpenElement(81, "button");
        builder.AddAttribute(82, "type", "button");
        // Passing this as the receiver ties the callback to this component, so the click is
        // dispatched through it.
        builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.ClearAll()));
        builder.AddContent(84, "Clear captured event histories");
        builder.CloseElement();
        // A raw newline between the buttons gives inline whitespace so they do not render flush
        // against each other.
        builder.AddMarkupContent(85, "\n");

        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "type", "button");
        builder.AddAttribute(88, "title", "Download everything this session captured as JSON (already redacted and bounded)");
        // The lambda returns the export task, and the factory overload for task-returning
        // delegates awaits it as part of handling the click.
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BevToolsSessionExporter.DownloadJsonAsync(Session, Host)));
        builder.AddContent(90, "⬇ Export session (JSON)");
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n");

        builder.OpenElement(92, "button");
        builder.AddAttribute(93, "type", "button");
        builder.AddAttribute(94, "title", "Copy a short Markdown summary: findings, errors, hottest components, failed requests, timeline tail");
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BevToolsSessionExporter.CopyMarkdownReportAsync(Session, Host)));
        builder.AddContent(96, "⎘ Copy report (Markdown)");
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n");

        builder.OpenElement(98, "button");
        builder.AddAttribute(99, "type", "button");
        builder.AddAttribute(100, "title", "Download the timeline as a Chrome trace: render batches with their component renders, events, requests and interop on tracks, with arrows from each event to what it caused. Open it in ui.perfetto.dev or the Chrome DevTools Performance panel.");
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BevToolsTraceExporter.DownloadAsync(Session, Host, null)));
        builder.AddContent(102, "⬇ Export performance trace");
        builder.CloseElement();

        builder.CloseElement(); // actions
        builder.CloseElement(); // section body
        builder.CloseElement(); // section

        // Capability table.
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "bev-section");
        builder.AddMarkupContent(112, "<div class=\"bev-section-title\">Capabilities <span class=\"bev-muted\" style=\"font-weight:normal\">what this session can and cannot observe, and why</span></div>");
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "bev-section-body");
        builder.OpenElement(115, "table");
        builder.AddMarkupContent(116, "<thead><tr><th>Area</th><th>Information</th><th>Status</th><th>Explanation</th></tr></thead>");
        builder.OpenElement(117, "tbody");
        // One row is written per capability, in the order the session's collection yields them; an
        // empty collection leaves just the header row.
        foreach (var capability in Session.Capabilities)
        {
            builder.OpenElement(118, "tr");

            builder.OpenElement(119, "td");
            builder.AddContent(120, capability.Area);
            builder.CloseElement();

            builder.OpenElement(121, "td");
            builder.AddContent(122, capability.Name);
            builder.CloseElement();

            builder.OpenElement(123, "td");
            // The status CSS class comes from the enum name in lower case; for example,
            // RequiresIntegration becomes "bev-nowrap bev-cap-requiresintegration".
            builder.AddAttribute(124, "class", "bev-nowrap bev-cap-" + capability.Status.ToString().ToLowerInvariant());
            // Any status value without a switch arm in Label is shown as "Not available".
            builder.AddContent(125, Label(capability.Status));
            builder.CloseElement();

            builder.OpenElement(126, "td");
            builder.AddAttribute(127, "class", "bev-muted");
            builder.AddContent(128, capability.Explanation);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement(); // tbody
        builder.CloseElement(); // table
        builder.CloseElement(); // section body
        builder.CloseElement(); // section

        // This closes the scroll container opened first, so every element opened in this method is
        // closed before it returns.
        builder.CloseElement(); // scroll
    }
}
