using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Bit.BevTools;

/// <summary>
/// What the Runtime tab shows, as plain data, so the renderer is nothing but a <c>foreach</c>.
/// </summary>
internal static class BevToolsRuntimeInfo
{
    /// <summary>The sections shown for <paramref name="session"/>: the mode it renders in, what its host is doing,
    /// any prerender it started from, and the .NET runtime.
    /// </summary>
    public static IReadOnlyList<BevToolsRuntimeSection> Build(BevToolsSession session)
    {
        // Sections always run in this order: Rendering first, then the host, then any prerender,
        // and the .NET runtime last.
        var sections = new List<BevToolsRuntimeSection> { Rendering(session) };

        // A null or unrecognised platform adds no host section, so only Rendering, any prerender
        // and the runtime appear.
        switch (session.Platform)
        {
            case "Server":
                sections.Add(ServerHost());
                break;

            case "WebAssembly":
                sections.Add(WebAssemblyHost(session));
                break;

            case "WebView":
                // A Blazor Hybrid component runs in the app's own process, rendering into a web view: there is no
                // circuit and no connection, so there is nothing host-specific to report beyond "in-process".
                sections.Add(new BevToolsRuntimeSection("Blazor Hybrid host", "this app",
                [
                    new("Renderer", "WebView: the .NET process renders into a native web view; no circuit and no network hop sit in between.", null, BevToolsSeverity.Info)
                ]));
                break;
        }

        // The prerender section appears only when a summary reached this session. Rendering still
        // reports its absence either way.
        if (session.Prerender is { } prerender)
        {
            sections.Add(Prerendering(prerender));
        }

        sections.Add(DotNet(session));
        return sections;
    }

    // How the page this session rendered in behaves: where components run, which render modes are in play,
    // whether it was prerendered, and how much application state may be read.
    private static BevToolsRuntimeSection Rendering(BevToolsSession session)
    {
        var observed = new List<BevToolsRuntimeFact>();

        // A null platform reads as "unknown", giving values such as "Server, interactive" or
        // "unknown, static".
        var interactivity = (session.Platform ?? "unknown") + (session.IsInteractive ? ", interactive" : ", static");
        var meaning = session.Platform switch
        {
            "Server" => "Components run on the server; every UI event and every render batch crosses the circuit's connection.",
            "WebAssembly" => "Components run in the browser on the .NET WebAssembly runtime; nothing crosses the network to render.",
            "WebView" => "Components run in the app's own process and render into a web view.",
            _ => null
        };
        observed.Add(new BevToolsRuntimeFact("Renderer", interactivity, meaning, BevToolsSeverity.Info));
        if (session.RenderModeName is { } mode)
        {
            observed.Add(new BevToolsRuntimeFact("Render mode", mode, null, BevToolsSeverity.Info));
        }

        // The panel's own components and disposed ones are left out, so the count reflects live
        // application boundaries only.
        var interactiveRoots = session.Components.All.Where(r => r.RenderModeName != null && !r.IsBevTools && !r.IsDisposed).ToArray();
        // Boundaries are grouped by render mode name, giving for example "InteractiveServer × 3,
        // InteractiveWebAssembly × 1".
        observed.Add(interactiveRoots.Length == 0
            ? new BevToolsRuntimeFact("Render mode boundaries", "none in this session", "A component with @rendermode (or a [RenderMode*] attribute) starts an interactive subtree; none of the components this session tracks carries one.", BevToolsSeverity.Info)
            : new BevToolsRuntimeFact("Render mode boundaries", string.Join(", ", interactiveRoots.GroupBy(b => b.RenderModeName!).Select(g => g.Key + " × " + g.Count())),
                "Each is the root of an interactive subtree; the Components tree marks them.", BevToolsSeverity.Info));

        observed.Add(new BevToolsRuntimeFact("Prerendered", session.Prerender is { } p ? $"yes: {p.Components} components rendered on the server in {BevToolsFmt.Ms(p.DurationMs)} before this session started" : "no summary received",
            session.Prerender is null ? "Either this page was not prerendered, the BevTools panel was not part of the prerendered output, or value access is below Full, which keeps the summary out of the page." : null, BevToolsSeverity.Info));

        // The default arm covers None and any other value. The configured flag separates an
        // explicit None from the one chosen for the host.
        var valueMeaning = session.ValueAccess switch
        {
            BevToolsValueAccess.Full => "Parameters, fields and state are read and shown, with redaction.",
            BevToolsValueAccess.Shallow => "Only scalar values are shown; objects show their type. Forced re-render detection is off.",
            _ => session.ValueAccessIsConfigured
                ? "No application value is read: BevToolsOptions.ValueAccess is set to None."
                : "No application value is read: this process serves many users outside Development. Set BevToolsOptions.ValueAccess to change it."
        };
        // Any level that reads application values (Full or Shallow) is marked Warn. Only None is
        // Info.
        observed.Add(new BevToolsRuntimeFact("Value access", session.ValueAccess.ToString(), valueMeaning, session.ValueAccess == BevToolsValueAccess.None ? BevToolsSeverity.Info : BevToolsSeverity.Warn));

        return new BevToolsRuntimeSection("Rendering", "this session", observed);
    }

    // What this session can see of the server process it runs in. The counters here are process-wide: in a hub
    // with many circuits they describe work none of which is this session's alone.
    private static BevToolsRuntimeSection ServerHost()
    {
        // Only the worker minimum is kept; the completion-port minimum is discarded.
        ThreadPool.GetMinThreads(out var minWorkers, out _);
        var threads = ThreadPool.ThreadCount;

        // Work waiting for a thread is what a blocking call (.Result, .Wait(), sync I/O on the handler) looks like from
        // outside: the pool grows slowly, so a backlog here is felt by every circuit in this process.
        var pending = ThreadPool.PendingWorkItemCount;
        // The backlog warns when more than twice the larger of live and minimum threads are
        // waiting. With 8 threads and a minimum of 4, 17 pending items warn.
        var starved = pending > Math.Max(threads, minWorkers) * 2;

        return new BevToolsRuntimeSection("Server process", "shared by every circuit in this process",
        [
            new("Live BevTools sessions", BevToolsSessionResolver.LiveSessionCount.ToString(), "Circuits and requests BevTools is tracking in this process right now.", BevToolsSeverity.Info),
            new("Thread pool", $"{threads} threads (minimum {minWorkers}), {pending} work items waiting, {ThreadPool.CompletedWorkItemCount:N0} completed",
                starved ? "More work is waiting than the pool can start: blocking waits (.Result, .Wait(), sync I/O) in handlers or lifecycle methods starve every circuit. The pool adds threads slowly." : null, starved ? BevToolsSeverity.Warn : BevToolsSeverity.Info),
            new("Lock contention", Monitor.LockContentionCount.ToString("N0") + " contended lock acquisitions since the process started", null, BevToolsSeverity.Info),
            new("Working set", BevToolsFmt.Bytes(Environment.WorkingSet), null, BevToolsSeverity.Info),
            new("Processors", Environment.ProcessorCount.ToString(), null, BevToolsSeverity.Info),
            new("GC mode", (GCSettings.IsServerGC ? "server" : "workstation") + ", " + GCSettings.LatencyMode, null, BevToolsSeverity.Info),
        ]);
    }

    // What the .NET runtime in this browser tab can and cannot do.
    private static BevToolsRuntimeSection WebAssemblyHost(BevToolsSession session)
    {
        var metricsSupported = BevToolsCapabilityReport.MetricsAreSupported();

        // If the switch is not set, the runtime counts as not invariant.
        var invariant = AppContext.TryGetSwitch("System.Globalization.Invariant", out var value) && value;

        return new BevToolsRuntimeSection("WebAssembly runtime", "this browser tab",
        [
            new("Code execution", RuntimeFeature.IsDynamicCodeCompiled ? "JIT-compiled" : "interpreted or AOT-compiled (no JIT)",
                RuntimeFeature.IsDynamicCodeCompiled ? null : "The browser runs .NET without a JIT: tight loops and reflection-heavy code cost more than on the server. AOT compilation (RunAOTCompilation) trades download size for speed.", BevToolsSeverity.Info),
            new("Threads", "single-threaded", "Everything - rendering, event handlers, awaited continuations - shares the browser's UI thread. A long synchronous handler freezes the page.", BevToolsSeverity.Info),
            new("Metrics support", metricsSupported ? "on" : "off (WebAssembly default)", metricsSupported ? null : "Add <MetricsSupport>true</MetricsSupport> to the project for render-diff and lifecycle timings.", metricsSupported ? BevToolsSeverity.Info : BevToolsSeverity.Warn),
            new("Globalization", invariant ? "invariant mode" : "ICU data loaded", null, BevToolsSeverity.Info),
            new("Loaded on demand", session.IsAttachedAtRuntime ? "yes: BevTools was attached to the running app" : "no: registered at startup", null, BevToolsSeverity.Info),
        ]);
    }

    // What the server did while producing this page's static HTML, measured while it rendered.
    private static BevToolsRuntimeSection Prerendering(BevToolsPrerenderSummary prerender)
    {
        var observed = new List<BevToolsRuntimeFact>
        {
            new("Page", prerender.Path ?? "?", null, BevToolsSeverity.Info),
            new("Server render", $"{prerender.Components} components, {prerender.Renders} renders, {BevToolsFmt.Ms(prerender.RenderMs)} building, {BevToolsFmt.Ms(prerender.DurationMs)} in all", null, BevToolsSeverity.Info),
        };

        if (prerender.RenderMode is { } mode)
        {
            observed.Add(new BevToolsRuntimeFact("Prerendered for", mode, null, BevToolsSeverity.Info));
        }

        // At most five components are listed, in the order the summary holds them.
        foreach (var component in prerender.Slowest.Take(5))
        {
            observed.Add(new BevToolsRuntimeFact("Slowest: " + component.Name, $"{component.Renders} renders, {BevToolsFmt.Ms(component.TotalMs)}", null, BevToolsSeverity.Info));
        }

        // At most eight requests are listed. Each shows its status code, or its error text when
        // there is no code, or "?" when neither is present.
        observed.Add(new BevToolsRuntimeFact("Requests while prerendering",
            prerender.Requests.Count == 0 ? "none"
                : string.Join(", ", prerender.Requests.Take(8).Select(r => $"{r.Method} {BevToolsHttpMessageHandler.StripOrigin(r.Url)} → {(r.StatusCode is { } s ? s.ToString() : (r.Error ?? "?"))}")),
            prerender.Requests.Count == 0 ? null
                : "Each of these ran on the server for the HTML; the Diagnostics panel flags the ones this session requested again.", BevToolsSeverity.Info));

        if (prerender.Errors.Count > 0)
        {
            // At most five errors are joined, and the fact is marked Error.
            observed.Add(new BevToolsRuntimeFact("Errors while prerendering", string.Join("; ", prerender.Errors.Take(5)), null, BevToolsSeverity.Error));
        }

        return new BevToolsRuntimeSection("Prerendering", "the server render this page started from", observed);
    }

    // What the .NET runtime itself is doing. On a server this is shared by every circuit in the process.
    private static BevToolsRuntimeSection DotNet(BevToolsSession session)
    {
        // GetGCMemoryInfo describes the last collection, so the heap size can trail the live
        // figure. GetTotalMemory(false) does not force a collection.
        var heap = GC.GetGCMemoryInfo();
        // Only a server process is shared across circuits. WebAssembly, WebView and unknown
        // platforms are labelled as this app alone.
        var shared = session.Platform == "Server" ? "shared by every circuit in this process" : "this app";
        return new BevToolsRuntimeSection(".NET runtime", shared,
        [
            new("Runtime", RuntimeInformation.FrameworkDescription + " · " + RuntimeInformation.ProcessArchitecture + " · " + RuntimeInformation.OSDescription, null, BevToolsSeverity.Info),
            new("Components", typeof(Microsoft.AspNetCore.Components.ComponentBase).Assembly.GetName().Version?.ToString() ?? "?", null, BevToolsSeverity.Info),
            new("Managed heap", BevToolsFmt.Bytes(GC.GetTotalMemory(false)) + " in use, " + BevToolsFmt.Bytes(heap.HeapSizeBytes) + " heap", null, BevToolsSeverity.Info),
            new("Allocated", BevToolsFmt.Bytes(GC.GetTotalAllocatedBytes(false)) + " since start", null, BevToolsSeverity.Info),
            new("Collections", $"gen0 {GC.CollectionCount(0):N0} · gen1 {GC.CollectionCount(1):N0} · gen2 {GC.CollectionCount(2):N0} · {BevToolsFmt.Ms(GC.GetTotalPauseDuration().TotalMilliseconds)} paused", null, BevToolsSeverity.Info),
        ]);
    }
}

/// <summary>One titled group of facts on the Runtime tab, with the scope the facts apply to.</summary>
public sealed record BevToolsRuntimeSection(string Title, string Scope, IReadOnlyList<BevToolsRuntimeFact> Facts);
