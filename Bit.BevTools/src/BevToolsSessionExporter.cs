/*
 * Serializes a diagnostics session into one JSON document, or into a shorter Markdown report, and
 * hands either to a command context for download or clipboard copy. ToJson opens one
 * Utf8JsonWriter over a MemoryStream, writes a header, then calls a private Write helper per
 * section, most of them gated by the options' Includes check. Every helper writes a named property
 * into the same open root object, so call order decides only the key order in the file.
 * ToMarkdownReport builds text in a StringBuilder from the same session snapshots. Both refresh
 * stale diagnostics before reading findings, and shared helpers at the end round numbers and
 * format times and durations in the invariant culture.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

/// <summary>
/// Serializes a diagnostics session into a self-contained JSON document, and
/// downloads it as a file.
/// </summary>
/// <remarks>
/// This is the hand-off for developers who cannot attach Visual Studio — an
/// operator running the same build in production, a customer, a headless host.
/// One file holds the timeline, errors, HTTP traffic, render statistics, JS
/// interop and logs, so a session can be examined, diffed, or attached to an
/// issue. Rendered object values go through the inspector's redaction, so a
/// rule declared through <see cref="BevToolsOptions"/> covers the export too.
/// </remarks>
public static partial class BevToolsSessionExporter
{
    /// <summary>Identifies the format in the document, for tools that consume it.</summary>
    public const string Format = "bit-bevtools/1";

    /// <summary>
    /// The most recent timeline events <see cref="BevToolsSessionExportOptions.TimelineAfterEventId"/>
    /// still sends in full after catching up. The cursor makes this cheap;
    /// this guards what happens when the agent's view has gone far back.
    /// </summary>
    private const int RecentlyUpdatedEvents = 200;

    /// <summary>
    /// The whole session as one JSON document. Evaluates diagnostics first when
    /// they have not been refreshed ("stale"), so the printout matches what the
    /// panel shows now rather than what a closed tab last analyzed.
    /// </summary>
    public static string ToJson(BevToolsSession session, BevToolsSessionExportOptions? options = null)
    {
        // A null session throws before anything is evaluated or written. A null options argument
        // is replaced by a default instance, so the defaults of BevToolsSessionExportOptions
        // decide which sections a caller without options gets.
        ArgumentNullException.ThrowIfNull(session);
        options ??= new BevToolsSessionExportOptions();

        // Evaluation runs before the writer opens, so the diagnostics section written near the end
        // reflects the refreshed findings. When diagnostics are excluded, no evaluation happens at
        // all, and the export has no side effect on the diagnostics engine.
        if (options.Includes("diagnostics"))
        {
            EvaluateIfStale(session);
        }

        // The stream is read only after the writer's using block ends, because disposing the
        // Utf8JsonWriter flushes its buffered bytes into the stream; decoding inside the block
        // could miss the tail of the document.
        var destination = new MemoryStream();
        using (var writer = new Utf8JsonWriter(destination, new JsonWriterOptions
        {
            Indented = options.Indented,
            // Event titles and URL fragments legitimately contain &, <, +; the
            // default escaper rewrites each as a \u sequence, which makes a
            // human-readable artifact unreadable for no safety gain (the consumer
            // is a file or a model, never an HTML sink that re-interprets it).
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            // Every Write helper below writes a named property, so each must run while this root
            // object is open and before the WriteEndObject that closes it.
            writer.WriteStartObject();
            writer.WriteString("format", Format);
            // The DateTimeOffset overload writes an ISO 8601 string with its offset, so exportedAt
            // can be compared with any other timestamp in the file.
            writer.WriteString("exportedAt", DateTimeOffset.UtcNow);

            // The session block is written whatever the options say, so every export carries its
            // identity, platform and versions.
            WriteSession(writer, session);
            if (options.Includes("options"))
            {
                WriteOptions(writer, session);
            }

            if (options.Includes("capabilities"))
            {
                WriteCapabilities(writer, session);
            }

            // Overhead, like the session block, has no Includes check and is always present.
            WriteOverhead(writer, session.Overhead);

            if (options.Includes("components"))
            {
                WriteComponents(writer, session, options.IncludeDisposedComponents);
            }

            // Both conditions must hold: the IncludeProfile flag and the section key. Clearing
            // either one drops the profile.
            if (options.IncludeProfile && options.Includes("profile"))
            {
                BevToolsRenderProfile.Of(session).Write(writer);
            }

            if (options.IncludeTimeline && options.Includes("timeline"))
            {
                // One snapshot is taken and filtered in place, so the ids and the positions used
                // by the catch-up filter come from the same consistent array.
                var events = session.Timeline.Snapshot();

                // Catching up: only events past the cursor, plus the most recent
                // ones, which may still be updated — a pending fetch gets its
                // duration later.
                if (options.TimelineAfterEventId is { } after)
                {
                    // The resend window is counted by position in the snapshot, not by id. With
                    // 1,000 events and a cursor of 950, resent is 800, so positions 800 to 999 are
                    // kept along with any event whose id exceeds 950. With 150 events, resent is 0
                    // and every event is kept whatever the cursor.
                    var resent = Math.Max(0, events.Length - RecentlyUpdatedEvents);
                    // The indexed Where overload keeps snapshot order, so the catch-up slice stays
                    // in the same order as a full export.
                    events = [.. events.Where((e, i) => e.Id > after || i >= resent)];
                }

                // Passing a null inspector is how IncludeEventData is switched off: WriteTimeline
                // then skips every event's data payload.
                WriteTimeline(writer, events, options.IncludeEventData ? session.Inspector : null);
            }

            if (options.Includes("errors"))
            {
                // A single snapshot feeds both the flat error list and the grouped view, so their
                // counts agree within one export.
                var errors = session.Errors.Snapshot();
                WriteErrors(writer, errors);
                WriteErrorGroups(writer, errors);
            }

            if (options.Includes("http"))
            {
                // The same http snapshot drives the request list and the endpoint summary, keeping
                // per-endpoint totals consistent with the listed requests.
                var http = session.Http.Snapshot();
                WriteHttp(writer, http);
                WriteHttpEndpoints(writer, http);
            }

            if (options.Includes("interop"))
            {
                WriteInterop(writer, session, options.IncludeInteropCalls);
            }

            if (options.Includes("logs"))
            {
                WriteLogs(writer, session);
            }

            if (options.Includes("state"))
            {
                WriteState(writer, session, options.IncludeStateHistory);
            }

            if (options.Includes("diagnostics"))
            {
                // All findings are written here, dismissed ones included, each with its own
                // dismissed flag; the Markdown report filters them out instead.
                WriteDiagnostics(writer, session.Diagnostics.Findings);
            }

            if (options.Includes("browser"))
            {
                WriteBrowser(writer, session.Browser);
            }

            if (options.Includes("routing"))
            {
                WriteRouting(writer, session);
            }

            if (options.Includes("forms"))
            {
                WriteForms(writer, session);
            }

            if (options.Includes("runtime"))
            {
                // Runtime facts and the memory trend share the runtime key, so excluding runtime
                // also drops memory.
                WriteRuntime(writer, session);
                WriteMemory(writer, session.Memory);
            }

            if (options.Includes("prerender"))
            {
                WritePrerender(writer, session.Prerender);
            }

            writer.WriteEndObject();
        }

        // GetBuffer returns the stream's backing array, which is usually larger than what was
        // written, so Length bounds the decode to the real bytes.
        return Encoding.UTF8.GetString(destination.GetBuffer(), 0, (int)destination.Length);
    }

    /// <summary>
    /// Exports with default options, since ToJson is called without any, and reports through Notify
    /// whether the browser accepted the download.
    /// </summary>
    internal static async Task DownloadJsonAsync(BevToolsSession session, IBevToolsCommandContext context)
    {
        // The name combines the session id with the current UTC time formatted as year, month and
        // day, then hours, minutes and seconds, so two exports of one session taken at different
        // seconds get different names.
        var name = $"bit-bevtools-session-{session.Id}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.json";
        // A false result means the text never reached the browser; the notice then says the bridge
        // is not attached instead of naming a file that does not exist.
        var downloaded = await context.DownloadTextAsync(name, ToJson(session), "application/json");
        context.Notify(downloaded ? "Export downloaded: " + name : "Export unavailable: the browser bridge is not attached");
    }

    /// <summary>
    /// Copies the Markdown report with its default timeline tail of 40 events and tells the user
    /// whether the clipboard accepted it.
    /// </summary>
    internal static async Task CopyMarkdownReportAsync(BevToolsSession session, IBevToolsCommandContext context)
    {
        var copied = await context.CopyTextAsync(ToMarkdownReport(session));
        context.Notify(copied ? "Report copied as Markdown" : "Clipboard unavailable");
    }

    /// <summary>
    /// Avoids a misleading "0 of 0": with no compared renders the cell shows a dash. With 3 parent
    /// renders whose parameters were unchanged out of 12 compared, it yields "3 of 12 compared".
    /// </summary>
    private static string ForcedRenders(BevToolsComponentRecord component)
        => component.RendersWithComparedParameters == 0
            ? "–"
            : component.ParentRendersWithUnchangedParameters.ToString(CultureInfo.InvariantCulture)
                + " of " + component.RendersWithComparedParameters.ToString(CultureInfo.InvariantCulture)
                + " compared";

    /// <summary>
    /// A session rendered as a Markdown report, paste-ready for an issue or a chat.
    /// </summary>
    /// <remarks>
    /// Deliberately not the whole session: a report a developer pastes into a
    /// ticket is read by people, so it carries what changes a conclusion — the
    /// environment, the diagnostics, the worst error/request/render groups, and
    /// the last <paramref name="timelineTail"/> events — not every payload. Full
    /// fidelity is <see cref="ToJson(BevToolsSession,BevToolsSessionExportOptions)"/>'s job.
    /// </remarks>
    public static string ToMarkdownReport(BevToolsSession session, int timelineTail = 40)
    {
        // Unlike ToJson there are no options here, so diagnostics are always refreshed before the
        // report reads them.
        ArgumentNullException.ThrowIfNull(session);
        EvaluateIfStale(session);
        var report = new StringBuilder();
        // The Blazor components version comes from the assembly that defines ComponentBase; when
        // it has no version the report prints a question mark.
        var components = typeof(Microsoft.AspNetCore.Components.ComponentBase).Assembly.GetName().Version;

        report.AppendLine("# BevTools report");
        report.AppendLine();
        // The render mode is appended in parentheses only when the session knows it, so an unknown
        // mode leaves no empty brackets.
        report.Append("- Session #").Append(session.Id)
              .Append(" · platform ").Append(session.Platform ?? "unknown")
              .Append(session.RenderModeName is null ? "" : " (" + session.RenderModeName + ")")
              .Append(" · components ").Append(components?.ToString() ?? "?")
              .Append(" · ").Append(RuntimeInformation.FrameworkDescription).AppendLine();
        // Both times go through Iso, which converts to UTC at second precision; the capture-paused
        // note appears only when capture is off.
        report.Append("- Started ").Append(Iso(session.StartedAt))
              .Append(" · exported ").Append(Iso(DateTimeOffset.UtcNow))
              .Append(session.IsCapturing ? "" : " · capture paused").AppendLine();
        // These headline counts come from the stores' own totals, not from the truncated lists
        // further down, so they can exceed the numbers of items shown.
        report.Append("- ").Append(session.Components.LiveCount).Append(" live components · ")
              .Append(session.Timeline.Count).Append(" timeline events · ")
              .Append(session.Errors.TotalOccurrences).Append(" error occurrences · ")
              .Append(session.Http.Count).Append(" HTTP requests (").Append(session.Http.FailedCount).Append(" failed) · ")
              .Append(session.Interop.CallCount).Append(" JS interop calls · ")
              .Append(session.Logs.Total).Append(" log entries (")
              .Append(session.Logs.CountOf(LogLevel.Warning)).Append(" warnings)").AppendLine();
        report.AppendLine();

        // Dismissed findings are left out of the report, and the heading counts only the active
        // ones.
        var findings = session.Diagnostics.Findings.Where(f => !f.Dismissed).ToArray();
        report.Append("## Diagnostics (").Append(findings.Length).AppendLine(" active)");
        report.AppendLine();
        // An empty section still gets its heading and a sentence, so a reader can tell that no
        // finding was present rather than that the section was omitted.
        if (findings.Length == 0)
        {
            report.AppendLine("No active findings.");
        }

        foreach (var record in findings)
        {
            var diagnostic = record.Diagnostic;
            // Each finding becomes one bold bullet with its severity name and rule id, followed by
            // indented sub-bullets for evidence and suggestion.
            report.Append("- **[").Append(diagnostic.Severity).Append("] ")
                  .Append(diagnostic.Title).Append("** (`").Append(diagnostic.RuleId).AppendLine("`)");
            report.Append("  - ").AppendLine(diagnostic.Evidence);
            // Here an empty suggestion is skipped as well as a null one, whereas the JSON writer
            // skips only null and would write an empty string.
            if (!string.IsNullOrEmpty(diagnostic.Suggestion))
            {
                report.Append("  - Suggestion: ").AppendLine(diagnostic.Suggestion);
            }
        }

        report.AppendLine();

        // The heading counts every distinct error record, while the list below shows at most 25 of
        // them.
        var errors = session.Errors.Snapshot();
        report.Append("## Errors (").Append(errors.Length).AppendLine(" distinct)");
        report.AppendLine();
        if (errors.Length == 0)
        {
            report.AppendLine("No errors recorded.");
        }
        else
        {
            // One template with several distinct messages is one problem whose
            // messages carry different values; the group shows the template.
            var problematic = BevToolsErrorGroups.Summarize(errors)
                .Where(g => g.DistinctMessages > 1)
                .OrderByDescending(g => g.Occurrences)
                .Take(10)
                .ToArray();
            // Only groups whose template matched more than one distinct message qualify. A
            // template seen 40 times with 3 different messages is listed; one with a single
            // repeated message is not, because the per-record list already shows it. At most 10
            // groups appear, most frequent first.
            if (problematic.Length > 0)
            {
                report.AppendLine("One problem with different values in its messages:");
                foreach (var group in problematic)
                {
                    // Line endings in the template are turned into spaces so a multi-line message
                    // stays inside one Markdown bullet.
                    report.Append("- `").Append(group.Source).Append("` ")
                          .Append(BevToolsErrorCenter.ShortTypeName(group.ExceptionType)).Append(": ")
                          .Append(group.MessageTemplate.ReplaceLineEndings(" "))
                          .Append(" (×").Append(group.Occurrences).Append(", ")
                          .Append(group.DistinctMessages).Append(" messages)");
                    if (group.SourceLocation is not null)
                    {
                        report.Append(" @ ").Append(group.SourceLocation);
                    }

                    report.AppendLine();
                }

                report.AppendLine();
            }

            // Reverse then Take lists the last 25 records of the snapshot, last one first.
            foreach (var error in errors.Reverse().Take(25))
            {
                report.Append("- ").Append(Time(error.LastSeen)).Append(" `").Append(error.Source).Append("` ")
                      .Append(BevToolsErrorCenter.ShortTypeName(error.ExceptionType)).Append(": ")
                      .Append(error.Message.ReplaceLineEndings(" "));
                // The repeat count is shown only for records that occurred more than once.
                if (error.Count > 1)
                {
                    report.Append(" (×").Append(error.Count).Append(')');
                }

                if (error.ComponentName is not null)
                {
                    report.Append(" — ").Append(error.ComponentName);
                }

                if (error.SourceLocation is not null)
                {
                    report.Append(" @ ").Append(error.SourceLocation);
                }

                report.AppendLine();
            }
        }

        report.AppendLine();

        report.AppendLine("## Hottest components (by total render time)");
        report.AppendLine();
        // Excludes BevTools' own components, hidden ones and any that never rendered. The
        // RenderCount filter also guarantees that the per-render averages below never divide by
        // zero.
        var hot = session.Components.All
            .Where(c => !c.IsBevTools && !c.IsHidden && c.RenderCount > 0)
            .OrderByDescending(c => c.TotalRenderMs)
            .Take(10)
            .ToArray();
        if (hot.Length == 0)
        {
            report.AppendLine("No renders captured.");
        }
        else
        {
            // The alignment row right-aligns every numeric column and leaves the name and cause
            // columns left-aligned.
            report.AppendLine("| Component | Renders | Total | Avg | Max | Allocated per render | Forced re-renders | Last cause |");
            report.AppendLine("|---|---:|---:|---:|---:|---:|---:|---|");
            foreach (var component in hot)
            {
                // A dagger marks a component already disposed. The average is total render time
                // over render count: 45 ms over 9 renders prints "5.00 ms".
                report.Append("| ").Append(component.DisplayName).Append(component.IsDisposed ? " †" : "")
                      .Append(" | ").Append(component.RenderCount)
                      .Append(" | ").Append(Ms(component.TotalRenderMs))
                      .Append(" | ").Append(Ms(component.TotalRenderMs / component.RenderCount))
                      .Append(" | ").Append(Ms(component.MaxRenderMs))
                      // "–" where allocations cannot be measured, not "0 B": an
                      // absent allocation count must not masquerade as a clean render.
                      .Append(" | ").Append(BevToolsAllocations.IsMeasurable
                          ? BevToolsHttpMessageHandler.FormatBytes(component.TotalAllocatedBytes / component.RenderCount) : "–")
                      .Append(" | ").Append(ForcedRenders(component))
                      .Append(" | ").Append(component.LastRender?.CauseDetail ?? "")
                      .AppendLine(" |");
            }
        }

        report.AppendLine();

        // The one request snapshot feeds both the attention list and the endpoint summary.
        var requests = session.Http.Snapshot();
        // A request qualifies when it failed or took at least the configured slow threshold. A
        // pending request has no duration, and the lifted comparison with null is false, so it
        // appears only if it is also marked failed. The last 15 of the snapshot are kept, last one
        // first.
        var attention = requests.Where(r => r.IsFailed
            || r.DurationMs >= session.Options.Diagnostics.SlowHttpMs)
            .Reverse().Take(15).ToArray();
        // The heading pairs the number shown with the total number of requests in the snapshot.
        report.Append("## Failed or slow HTTP requests (").Append(attention.Length)
              .Append(" of ").Append(requests.Length).AppendLine(")");
        report.AppendLine();
        if (attention.Length == 0)
        {
            report.AppendLine("None.");
        }

        foreach (var request in attention)
        {
            // The outcome column prefers the error text, then the status code, then the word
            // pending; the duration is appended only when one was measured.
            report.Append("- ").Append(Time(request.StartedAt)).Append(' ').Append(request.Method)
                  .Append(' ').Append(request.Url).Append(" → ")
                  .Append(request.Error ?? request.StatusCode?.ToString(CultureInfo.InvariantCulture) ?? "pending")
                  .Append(request.DurationMs is { } ms ? " in " + Ms(ms) : "")
                  .Append(request.TriggerDescription is null ? "" : " (trigger: " + request.TriggerDescription + ")")
                  .Append(request.Caller is null ? "" : " (from " + request.Caller + ")")
                  .AppendLine();
        }

        report.AppendLine();

        // Only the 10 endpoints with the most requests appear, and the whole section, heading
        // included, is omitted when the summary yields none.
        var endpoints = BevToolsHttpEndpoints.Summarize(requests)
            .OrderByDescending(e => e.Requests).Take(10).ToArray();
        if (endpoints.Length > 0)
        {
            report.AppendLine("## Busiest endpoints");
            report.AppendLine();
            report.AppendLine("| Endpoint | Requests | Failed | p50 | p95 |");
            report.AppendLine("|---|---:|---:|---:|---:|");
            foreach (var endpoint in endpoints)
            {
                // A pipe would split the table cell, so it is escaped; a backtick would end the
                // code span, so it becomes an apostrophe. For example "/api/a|b" prints as
                // "/api/a\|b".
                report.Append("| `").Append(endpoint.Endpoint.Replace("|", "\\|", StringComparison.Ordinal)
                      .Replace("`", "'", StringComparison.Ordinal)).Append("` | ").Append(endpoint.Requests)
                      .Append(" | ").Append(endpoint.Failed)
                      .Append(" | ").Append(endpoint.P50Ms is { } p50 ? Ms(p50) : "–")
                      .Append(" | ").Append(endpoint.P95Ms is { } p95 ? Ms(p95) : "–").AppendLine(" |");
            }

            report.AppendLine();
        }

        var logs = session.Logs.Snapshot(); // oldest → newest
        // The level test keeps Warning and the levels above it in the LogLevel ordering; Reverse
        // then Take keeps the last 15 of the snapshot, last one first, while the heading also
        // gives the total entry count.
        var significant = logs.Where(l => l.Level >= LogLevel.Warning).Reverse().Take(15).ToArray();
        report.Append("## Logged warnings and errors (").Append(significant.Length)
              .Append(" of ").Append(logs.Length).AppendLine(" entries)");
        report.AppendLine();
        if (significant.Length == 0)
        {
            report.AppendLine("None.");
        }

        foreach (var entry in significant)
        {
            // Multi-line log text is flattened to one line, as with error messages, so each entry
            // stays one bullet.
            report.Append("- ").Append(Time(entry.At)).Append(" `").Append(entry.LevelLabel).Append("` ")
                  .Append(entry.Category).Append(": ").Append(entry.Text.ReplaceLineEndings(" "));
            if (entry.ExceptionType is not null)
            {
                report.Append(" (").Append(BevToolsErrorCenter.ShortTypeName(entry.ExceptionType)).Append(')');
            }

            if (entry.Caller is not null)
            {
                report.Append(" — ").Append(entry.Caller);
            }

            report.AppendLine();
        }

        report.AppendLine();

        var events = session.Timeline.Snapshot();
        // Skip keeps the last timelineTail events: 100 events with a tail of 40 skip 60; 25 events
        // skip none and print all 25. A tail of zero or less skips everything and prints an empty
        // block.
        var tail = events.Skip(Math.Max(0, events.Length - timelineTail)).ToArray();
        report.Append("## Timeline (last ").Append(tail.Length).Append(" of ").Append(events.Length).AppendLine(" events)");
        report.AppendLine();
        // The timeline is a fenced block so the padded columns below stay aligned in a monospace
        // font.
        report.AppendLine("```");
        foreach (var item in tail)
        {
            // The kind is lowercased and padded to 11 characters, and the severity marker is
            // always two characters wide (spaces for Information, "! " for Warning, "!!" for
            // anything else), so titles line up in one column.
            report.Append(Time(item.Timestamp)).Append(' ')
                  .Append(item.Kind.ToString().ToLowerInvariant().PadRight(11))
                  .Append(item.Severity == BevToolsSeverity.Information ? "  " : item.Severity == BevToolsSeverity.Warning ? "! " : "!!")
                  .Append(' ').Append(item.Title);
            // The component name is appended for every kind except Lifecycle.
            if (item.ComponentName is not null && item.Kind != BevToolsEventKind.Lifecycle)
            {
                report.Append(" · ").Append(item.ComponentName);
            }

            if (item.DurationMs is { } duration)
            {
                report.Append(" (").Append(Ms(duration)).Append(')');
            }

            // A parent link is printed as an arrow and the parent's event id, which can be matched
            // against other lines' ids in the JSON export.
            if (item.ParentEventId is { } parentId)
            {
                report.Append(" ← #").Append(parentId);
            }

            report.AppendLine();
        }

        report.AppendLine("```");
        return report.ToString();
    }

    /// <summary>
    /// Evaluates only when the engine reports itself stale, and then forces the evaluation; when
    /// findings are current this is a no-op, so calling it from both exporters costs nothing extra.
    /// </summary>
    private static void EvaluateIfStale(BevToolsSession session)
    {
        if (session.Diagnostics.IsStale)
        {
            session.Diagnostics.Evaluate(force: true); // this output is a button press
        }
    }

    /// <summary>
    /// Writes the session identity block; string properties that are null, such as an unknown
    /// platform or render mode, come out as JSON null because WriteString writes null for a null
    /// value.
    /// </summary>
    private static void WriteSession(Utf8JsonWriter w, BevToolsSession session)
    {
        w.WriteStartObject("session");
        w.WriteNumber("id", session.Id);
        w.WriteNumber("version", session.Version);
        w.WriteString("startedAt", session.StartedAt);
        w.WriteString("platform", session.Platform);
        w.WriteString("valueAccess", session.ValueAccess.ToString());
        w.WriteBoolean("interactive", session.IsInteractive);
        w.WriteString("renderMode", session.RenderModeName);
        w.WriteBoolean("capturing", session.IsCapturing);

        // A bug report without the Blazor version is unanswerable, and both
        // versions are reachable from a loaded assembly at no cost to the target.
        w.WriteString("componentsVersion", typeof(Microsoft.AspNetCore.Components.ComponentBase).Assembly.GetName().Version?.ToString());
        // A missing assembly version is written as JSON null rather than omitted, so the key is
        // always present.
        w.WriteString("runtime", RuntimeInformation.FrameworkDescription);
        w.WriteString("bevToolsVersion", typeof(BevToolsSessionExporter).Assembly.GetName().Version?.ToString());

        // The same explanation the Health panel shows — otherwise a production
        // user with no panel attached has no way to learn why detection is off.
        w.WriteString("enabledReason", session.Registry.EnabledReason);

        // The extensions array is always written, empty when the registry lists none.
        w.WriteStartArray("extensions");
        foreach (var extension in session.Registry.ExtensionNames)
        {
            w.WriteStringValue(extension);
        }

        w.WriteEndArray();

        // Which framework diagnostics are live, as the session found them.
        var (activitySource, meters) = session.FrameworkInstrumentation;
        // The two registration flags come from the session, while the three observed flags are
        // read from static state on BevToolsActivityObserver rather than from this session.
        w.WriteStartObject("frameworkDiagnostics");
        w.WriteBoolean("activitySourceRegistered", activitySource);
        w.WriteBoolean("metersRegistered", meters);
        w.WriteBoolean("handleEventObserved", BevToolsActivityObserver.HandleEventActivitiesObserved);
        w.WriteBoolean("batchMetricsObserved", BevToolsActivityObserver.BatchMetricsObserved);
        w.WriteBoolean("lifecycleMetricsObserved", BevToolsActivityObserver.LifecycleMetricsObserved);
        w.WriteEndObject();

        w.WriteEndObject();
    }

    /// <summary>
    /// Records the configuration the session ran with, so a reader can check whether an empty
    /// section reflects a capture switched off; valueAccess appears here as well as in the session
    /// block.
    /// </summary>
    private static void WriteOptions(Utf8JsonWriter w, BevToolsSession session)
    {
        var options = session.Options;
        w.WriteStartObject("options");
        w.WriteNumber("maxEvents", options.MaxEvents);
        w.WriteNumber("maxRendersPerComponent", options.MaxRendersPerComponent);
        w.WriteNumber("maxTrackedComponents", options.MaxTrackedComponents);
        w.WriteBoolean("trackRenderCauses", options.TrackRenderCauses);
        w.WriteBoolean("recordRenderEvents", options.RecordRenderEvents);
        w.WriteBoolean("trackHttp", options.TrackHttp);
        w.WriteBoolean("captureHttpHeaders", options.CaptureHttpHeaders);
        w.WriteBoolean("captureHttpCallers", options.CaptureHttpCallers);
        w.WriteBoolean("captureHttpBodies", options.CaptureHttpBodies);
        w.WriteBoolean("trackLogs", options.TrackLogs);
        w.WriteString("minimumLogLevel", options.MinimumLogLevel.ToString());
        w.WriteBoolean("captureLogCallers", options.CaptureLogCallers);
        w.WriteBoolean("trackResponsiveness", options.TrackResponsiveness);
        w.WriteBoolean("trackJsInterop", options.TrackJsInterop);
        w.WriteBoolean("trackJsModuleReferences", options.TrackJsModuleReferences);
        w.WriteBoolean("enableBrowserBridge", options.EnableBrowserBridge);
        w.WriteBoolean("useFrameworkInstrumentation", options.UseFrameworkInstrumentation);
        w.WriteBoolean("captureComponentStateOnRender", options.CaptureComponentStateOnRender);
        w.WriteString("valueAccess", session.ValueAccess.ToString());

        w.WriteStartObject("diagnostics");
        var thresholds = options.Diagnostics;
        // Thresholds are written as configured, with no rounding, so the numbers match the options
        // object exactly.
        w.WriteNumber("renderStormCount", thresholds.RenderStormCount);
        w.WriteNumber("renderStormWindowMs", thresholds.RenderStormWindowMs);
        w.WriteNumber("parentDrivenRenderCount", thresholds.ParentDrivenRenderCount);
        w.WriteNumber("renderCascadeSize", thresholds.RenderCascadeSize);
        w.WriteNumber("slowRenderMs", thresholds.SlowRenderMs);
        w.WriteNumber("slowEventHandlerMs", thresholds.SlowEventHandlerMs);
        w.WriteNumber("duplicateHttpCount", thresholds.DuplicateHttpCount);
        w.WriteNumber("duplicateHttpWindowMs", thresholds.DuplicateHttpWindowMs);
        w.WriteNumber("slowHttpMs", thresholds.SlowHttpMs);
        w.WriteNumber("slowJsInteropMs", thresholds.SlowJsInteropMs);
        w.WriteNumber("excessiveJsInteropCount", thresholds.ExcessiveJsInteropCount);
        w.WriteNumber("repeatedErrorCount", thresholds.RepeatedErrorCount);
        w.WriteNumber("logFloodCount", thresholds.LogFloodCount);
        w.WriteNumber("heavyRenderAllocationBytes", thresholds.HeavyRenderAllocationBytes);
        w.WriteNumber("slowInteractionMs", thresholds.SlowInteractionMs);
        w.WriteNumber("longFrameBlockingMs", thresholds.LongFrameBlockingMs);
        w.WriteNumber("dbPerItemCount", thresholds.DbPerItemCount);
        w.WriteNumber("slowDbCommandMs", thresholds.SlowDbCommandMs);
        w.WriteBoolean("evaluateWhileClosed", thresholds.EvaluateWhileClosed);

        // The disabled-rules array is always present and is empty when no rule is disabled.
        w.WriteStartArray("disabledRules");
        foreach (var id in thresholds.DisabledRules)
        {
            w.WriteStringValue(id);
        }

        w.WriteEndArray();
        w.WriteEndObject();

        w.WriteEndObject();
    }

    /// <summary>
    /// One object per capability, in the order the session lists them, with the status written as
    /// its enum name.
    /// </summary>
    private static void WriteCapabilities(Utf8JsonWriter w, BevToolsSession session)
    {
        w.WriteStartArray("capabilities");
        foreach (var capability in session.Capabilities)
        {
            w.WriteStartObject();
            w.WriteString("area", capability.Area);
            w.WriteString("name", capability.Name);
            w.WriteString("status", capability.Status.ToString());
            w.WriteString("platforms", capability.Platforms);
            w.WriteString("explanation", capability.Explanation);
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Every duration goes through Round to three decimals; the two render counts are written as
    /// integers.
    /// </summary>
    private static void WriteOverhead(Utf8JsonWriter w, BevToolsOverheadMeter overhead)
    {
        w.WriteStartObject("overhead");
        w.WriteNumber("uptimeSeconds", Round(overhead.UptimeSeconds));
        w.WriteNumber("totalMs", Round(overhead.TotalMs));
        w.WriteNumber("instrumentationMs", Round(overhead.InstrumentationMs));
        w.WriteNumber("instrumentationPerRenderMicroseconds", Round(overhead.InstrumentationPerRenderMicroseconds));
        w.WriteNumber("bevToolsRenderMs", Round(overhead.BevToolsRenderMs));
        w.WriteNumber("inspectionMs", Round(overhead.InspectionMs));
        w.WriteNumber("diagnosticsMs", Round(overhead.DiagnosticsMs));
        w.WriteNumber("treeRefreshMs", Round(overhead.TreeRefreshMs));
        w.WriteNumber("pageMappingMs", Round(overhead.PageMappingMs));
        w.WriteNumber("appRenderCount", overhead.AppRenderCount);
        w.WriteNumber("bevToolsRenderCount", overhead.BevToolsRenderCount);
        w.WriteEndObject();
    }

    /// <summary>
    /// BevTools' own components are always excluded; disposed ones are added only on request.
    /// Ordering by InstanceId keeps the items in a stable order across exports of the same session.
    /// </summary>
    private static void WriteComponents(Utf8JsonWriter w, BevToolsSession session, bool includeDisposed)
    {
        w.WriteStartObject("components");
        w.WriteBoolean("truncated", session.Components.IsTruncated);
        w.WriteNumber("live", session.Components.LiveCount);

        // The baseline is part of the export on purpose: the "since baseline"
        // numbers are meaningless in a file without saying when it was taken.
        if (session.Components.BaselineAt is { } baselineAt)
        {
            w.WriteString("baselineAt", baselineAt);
        }

        w.WriteStartArray("items");
        foreach (var component in session.Components.All
                                         .Where(c => !c.IsBevTools && (includeDisposed || !c.IsDisposed))
                                         .OrderBy(c => c.InstanceId))
        {
            w.WriteStartObject();
            w.WriteNumber("instanceId", component.InstanceId);
            w.WriteString("type", component.TypeName);
            w.WriteString("displayName", component.DisplayName);
            // Optional fields such as the parent id are omitted when absent rather than written as
            // null, so a consumer tests for the key.
            if (component.ParentInstanceId is { } parent)
            {
                w.WriteNumber("parentInstanceId", parent);
            }

            // The renderer's own index. Without it a browser-side id cannot be
            // joined back to an instance record.
            if (component.ComponentId is { } rendererId)
            {
                w.WriteNumber("rendererComponentId", rendererId);
            }

            w.WriteBoolean("hidden", component.IsHidden);
            w.WriteBoolean("instrumented", component.IsInstrumented);
            if (component.RenderModeName is { } mode)
            {
                w.WriteString("renderMode", mode);
            }

            if (component.InstrumentationNote is { } note)
            {
                w.WriteString("instrumentationNote", note);
            }

            w.WriteString("createdAt", component.CreatedAt);
            w.WriteBoolean("disposed", component.IsDisposed);
            if (component.DisposedAt is { } disposedAt)
            {
                w.WriteString("disposedAt", disposedAt);
            }

            // Render times are rounded to three decimals; counts are written exactly.
            w.WriteNumber("renders", component.RenderCount);
            w.WriteNumber("totalRenderMs", Round(component.TotalRenderMs));
            w.WriteNumber("maxRenderMs", Round(component.MaxRenderMs));
            w.WriteNumber("lastRenderMs", Round(component.LastRenderMs));

            // Absent — not zero — when allocations cannot be measured on this
            // platform; a reader would otherwise take zero allocation for every
            // component.
            if (BevToolsAllocations.IsMeasurable)
            {
                w.WriteNumber("allocatedBytes", component.TotalAllocatedBytes);
                w.WriteNumber("maxAllocatedBytes", component.MaxAllocatedBytes);
            }

            if (component.LastRenderAt is { } lastRenderAt)
            {
                w.WriteString("lastRenderAt", lastRenderAt);
            }

            w.WriteNumber("errors", component.ErrorCount);

            // The evidence behind the forced-re-render rule, exported with it: a
            // diagnostic's verdict without its numbers is an unreproducible claim.
            w.WriteNumber("parentRendersWithUnchangedParameters", component.ParentRendersWithUnchangedParameters);
            w.WriteNumber("rendersWithComparedParameters", component.RendersWithComparedParameters);

            // "Didn't happen" and "wasn't watching" are opposite conclusions;
            // they must not share a number in a file someone reads later.
            if (component.SkippedRenders > 0)
            {
                // The key appears only when at least one render was skipped, so its absence means
                // zero renders while paused.
                w.WriteNumber("rendersWhilePaused", component.SkippedRenders);
            }

            // The since-baseline figures are written only for a component that has its own
            // baseline, and the allocation figure additionally needs measurable allocations.
            if (component.BaselineAt is not null)
            {
                w.WriteNumber("rendersSinceBaseline", component.RendersSinceBaseline);
                w.WriteNumber("renderMsSinceBaseline", Round(component.RenderMsSinceBaseline));
                if (BevToolsAllocations.IsMeasurable)
                {
                    w.WriteNumber("allocatedBytesSinceBaseline", component.AllocatedBytesSinceBaseline);
                }
            }

            if (component.LastRender is { } lastRender)
            {
                // The cause is written as a name from BevToolsRenderCauseNames, with the free-text
                // detail beside it.
                w.WriteString("lastCause", BevToolsRenderCauseNames.Of(lastRender.Cause));
                w.WriteString("lastCauseDetail", lastRender.CauseDetail);
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes one object per event in the given order; data payloads are included only when an
    /// inspector is supplied.
    /// </summary>
    private static void WriteTimeline(Utf8JsonWriter w, BevToolsEvent[] events, BevToolsObjectInspector? inspector)
    {
        w.WriteStartArray("timeline");
        foreach (var item in events)
        {
            w.WriteStartObject();
            w.WriteNumber("id", item.Id);
            w.WriteString("timestamp", item.Timestamp);
            w.WriteString("kind", item.Kind.ToString());
            w.WriteString("category", item.Category);
            w.WriteString("title", item.Title);
            if (item.Detail is not null)
            {
                w.WriteString("detail", item.Detail);
            }

            if (item.DurationMs is { } duration)
            {
                w.WriteNumber("durationMs", Round(duration));
            }

            w.WriteString("severity", item.Severity.ToString());
            if (item.ParentEventId is { } parent)
            {
                w.WriteNumber("parentEventId", parent);
            }

            if (item.ComponentInstanceId is { } componentId)
            {
                w.WriteNumber("componentInstanceId", componentId);
            }

            if (item.ComponentName is not null)
            {
                w.WriteString("componentName", item.ComponentName);
            }

            // An event with null or empty Data gets no data key at all.
            if (inspector is not null && item.Data is { Count: > 0 } data)
            {
                w.WriteStartObject("data");
                foreach (var (key, value) in item.Data)
                {
                    // The whole data dictionary is passed along so WriteValue can hand it to the
                    // inspector's EventDataItems together with the key.
                    WriteValue(w, key, value, inspector, item.Data);
                }

                w.WriteEndObject();
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Groups are ordered by occurrences, most first, with the most recently seen group first among
    /// equal counts.
    /// </summary>
    private static void WriteErrorGroups(Utf8JsonWriter w, BevToolsErrorRecord[] errors)
    {
        w.WriteStartArray("errorGroups");

        foreach (var group in BevToolsErrorGroups.Summarize(errors)
                                                 .OrderByDescending(g => g.Occurrences)
                                                 .ThenByDescending(g => g.LastSeen))
        {
            w.WriteStartObject();
            w.WriteString("group", group.Group);
            w.WriteString("source", group.Source);
            w.WriteString("exceptionType", group.ExceptionType);
            w.WriteString("messageTemplate", group.MessageTemplate);
            w.WriteNumber("occurrences", group.Occurrences);
            w.WriteNumber("records", group.Records);
            w.WriteNumber("distinctMessages", group.DistinctMessages);
            if (group.SourceLocation is not null)
            {
                w.WriteString("sourceLocation", group.SourceLocation);
            }

            w.WriteStartArray("components");
            // At most 20 component names are written per group.
            foreach (var component in group.Components.Take(20))
            {
                w.WriteStringValue(component);
            }

            w.WriteEndArray();
            w.WriteString("firstSeen", group.FirstAt);
            w.WriteString("lastSeen", group.LastSeen);
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Writes every error record from the snapshot, in snapshot order.
    /// </summary>
    private static void WriteErrors(Utf8JsonWriter w, BevToolsErrorRecord[] errors)
    {
        w.WriteStartArray("errors");
        foreach (var error in errors)
        {
            w.WriteStartObject();
            w.WriteNumber("id", error.Id);

            // At is when the failure started; LastSeen is the newest repetition.
            // LastSeen is what says when this happened and whether it is still
            // happening, so a repeat folded into one group must not erase it.
            w.WriteString("firstSeen", error.At);
            w.WriteString("lastSeen", error.LastSeen);
            w.WriteNumber("count", error.Count);
            w.WriteString("source", error.Source);
            w.WriteString("exceptionType", error.ExceptionType);
            w.WriteString("message", error.Message);
            w.WriteString("messageTemplate", error.MessageTemplate);
            w.WriteString("group", error.Group);
            if (error.InnerError is not null)
            {
                w.WriteString("innerError", error.InnerError);
            }

            if (error.SourceLocation is not null)
            {
                w.WriteString("sourceLocation", error.SourceLocation);
            }

            // The component name is written only together with an instance id, so a record without
            // an id carries neither key.
            if (error.ComponentInstanceId is { } componentId)
            {
                w.WriteNumber("componentInstanceId", componentId);
                w.WriteString("componentName", error.ComponentName);
            }

            if (error.PrecedingEventId is { } preceding)
            {
                w.WriteNumber("precedingEventId", preceding);
            }

            // A timeline event id of zero or less is treated as no link and left out.
            if (error.TimelineEventId > 0)
            {
                w.WriteNumber("timelineEventId", error.TimelineEventId);
            }

            if (error.StackTrace is not null)
            {
                w.WriteString("stackTrace", error.StackTrace);
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Ties in request count are broken by ordinal endpoint text, which makes the order
    /// deterministic regardless of culture.
    /// </summary>
    private static void WriteHttpEndpoints(Utf8JsonWriter w, BevToolsHttpRecord[] requests)
    {
        w.WriteStartArray("httpEndpoints");
        foreach (var endpoint in BevToolsHttpEndpoints.Summarize(requests)
                                                      .OrderByDescending(e => e.Requests)
                                                      .ThenBy(e => e.Endpoint, StringComparer.Ordinal))
        {
            w.WriteStartObject();
            w.WriteString("endpoint", endpoint.Endpoint);
            w.WriteNumber("requests", endpoint.Requests);
            w.WriteNumber("distinctUrls", endpoint.DistinctUrls);
            w.WriteNumber("failed", endpoint.Failed);
            w.WriteNumber("cancelled", endpoint.Cancelled);
            w.WriteNumber("pending", endpoint.Pending);
            // The null-forgiving reads rely on P95Ms and MaxMs having values whenever P50Ms does;
            // if that ever fails, Value throws InvalidOperationException and the export stops.
            if (endpoint.P50Ms is { } p50)
            {
                w.WriteNumber("p50Ms", Round(p50));
                w.WriteNumber("p95Ms", Round(endpoint.P95Ms!.Value));
                w.WriteNumber("maxMs", Round(endpoint.MaxMs!.Value));
            }

            // Present only when a size was measured; absence says none was reported.
            if (endpoint.ResponseBytes is { } bytes)
            {
                w.WriteNumber("responseBytes", bytes);
            }

            // lastAt is written for every endpoint, with no presence check.
            w.WriteString("lastAt", endpoint.LastAt);

            // An endpoint can be called from several components; report how the requests split.
            if (endpoint.Callers.Count > 0)
            {
                w.WriteNumber("callerCount", endpoint.CallerCount);
                w.WriteStartArray("callers");
                foreach (var (callerComponent, requestCount) in endpoint.Callers)
                {
                    w.WriteStartObject();
                    w.WriteString("component", callerComponent);
                    w.WriteNumber("requests", requestCount);
                    w.WriteEndObject();
                }

                w.WriteEndArray();
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Writes one object per request; optional facts are omitted when null, while the failed,
    /// cancelled and pending flags are always written.
    /// </summary>
    private static void WriteHttp(Utf8JsonWriter w, BevToolsHttpRecord[] requests)
    {
        w.WriteStartArray("http");
        foreach (var request in requests)
        {
            w.WriteStartObject();
            w.WriteNumber("id", request.Id);
            w.WriteString("startedAt", request.StartedAt);
            w.WriteString("method", request.Method);
            w.WriteString("url", request.Url);
            // The reason phrase is written only when a status code exists, and may then itself be
            // null.
            if (request.StatusCode is { } status)
            {
                w.WriteNumber("statusCode", status);
                w.WriteString("reasonPhrase", request.ReasonPhrase);
            }

            if (request.DurationMs is { } duration)
            {
                w.WriteNumber("durationMs", Round(duration));
            }

            if (request.RequestBytes is { } requestBytes)
            {
                w.WriteNumber("requestBytes", requestBytes);
            }

            if (request.ResponseBytes is { } responseBytes)
            {
                w.WriteNumber("responseBytes", responseBytes);
            }

            if (request.ContentType is not null)
            {
                w.WriteString("contentType", request.ContentType);
            }

            if (request.Error is not null)
            {
                w.WriteString("error", request.Error);
            }

            // All three state flags are written on every record, so a consumer never has to infer
            // state from missing keys.
            w.WriteBoolean("failed", request.IsFailed);
            w.WriteBoolean("cancelled", request.IsCancelled);
            w.WriteBoolean("pending", request.IsPending);

            // The render that triggered it — the link "why did this request happen".
            if (request.TriggerEventId is { } triggerEventId)
            {
                // The trigger description is written alongside the trigger id and may be null.
                w.WriteNumber("triggerEventId", triggerEventId);
                w.WriteString("trigger", request.TriggerDescription);
            }

            if (request.Caller is not null)
            {
                w.WriteString("caller", request.Caller);
            }
            else if (request.CallerMissing is not null)
            {
                // Written rather than dropped: "no caller" and "couldn't say
                // why" are different facts to anyone reading the file.
                w.WriteString("callerMissing", request.CallerMissing);
            }

            if (request.TraceId is { } traceId)
            {
                // The span id accompanies a trace id and is written even when it is null.
                w.WriteString("traceId", traceId);
                w.WriteString("spanId", request.SpanId);
            }

            if (request.Protocol is not null)
            {
                w.WriteString("protocol", request.Protocol);
            }

            if (request.GraphQlOperation is not null)
            {
                w.WriteString("graphQlOperation", request.GraphQlOperation);
            }

            if (request.RequestBody is not null || request.RequestBodyNote is not null)
            {
                // The key is chosen by which value exists: a captured body is written as
                // requestBody, and only when there is no body does the note take its place as
                // requestBodyNote. When both are null nothing is written.
                w.WriteString(request.RequestBody is not null ? "requestBody" : "requestBodyNote", request.RequestBody ?? request.RequestBodyNote);
            }

            if (request.ResponseBody is not null || request.ResponseBodyNote is not null)
            {
                // The response side follows the same rule: a body wins over its note, and neither
                // key appears when both are null.
                w.WriteString(request.ResponseBody is not null ? "responseBody" : "responseBodyNote", request.ResponseBody ?? request.ResponseBodyNote);
            }

            if (request.TimelineEventId > 0)
            {
                // A zero timeline event id means no link and is left out.
                w.WriteNumber("timelineEventId", request.TimelineEventId);
            }

            // Present whenever captured, including empty lists: "no headers were
            // reported" is a fact the downloaded report must carry.
            WriteHeaders(w, "requestHeaders", request.RequestHeaders);
            WriteHeaders(w, "responseHeaders", request.ResponseHeaders);

            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Writes nothing for null headers, an empty array for an empty list, and otherwise one
    /// name/value object per entry, so repeated header names survive as separate entries.
    /// </summary>
    private static void WriteHeaders(Utf8JsonWriter w, string name, IReadOnlyList<KeyValuePair<string, string>>? headers)
    {
        if (headers is null)
        {
            return;
        }

        w.WriteStartArray(name);
        foreach (var (key, headerValue) in headers)
        {
            w.WriteStartObject();
            w.WriteString("name", key);
            w.WriteString("value", headerValue);
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Aggregates are always written, most total time first; individual call records are added only
    /// when includeCalls is set.
    /// </summary>
    private static void WriteInterop(Utf8JsonWriter w, BevToolsSession session, bool includeCalls)
    {
        w.WriteStartObject("jsInterop");

        w.WriteStartArray("aggregates");
        // Each aggregate row is keyed by identifier and direction, with its counts and rounded
        // times.
        foreach (var aggregate in session.Interop.Aggregates().OrderByDescending(a => a.TotalMs))
        {
            w.WriteStartObject();
            w.WriteString("identifier", aggregate.Identifier);
            w.WriteString("direction", aggregate.Direction.ToString());
            w.WriteNumber("count", aggregate.Count);
            w.WriteNumber("totalMs", Round(aggregate.TotalMs));
            w.WriteNumber("maxMs", Round(aggregate.MaxMs));
            w.WriteNumber("failures", aggregate.Failures);
            w.WriteEndObject();
        }

        w.WriteEndArray();

        if (includeCalls)
        {
            w.WriteStartArray("calls");
            // Calls come from a fresh snapshot taken at this point, in snapshot order.
            foreach (var record in session.Interop.Snapshot())
            {
                w.WriteStartObject();
                w.WriteNumber("id", record.Id);
                w.WriteString("at", record.At);
                w.WriteString("direction", record.Direction.ToString());
                w.WriteString("identifier", record.Identifier);
                w.WriteBoolean("sync", record.IsSync);
                w.WriteBoolean("module", record.IsModuleCall);
                w.WriteNumber("argumentCount", record.ArgumentCount);
                if (record.ArgumentTypes is not null)
                {
                    w.WriteString("argumentTypes", record.ArgumentTypes);
                }

                if (record.ResultType is not null)
                {
                    w.WriteString("resultType", record.ResultType);
                }

                if (record.DurationMs is { } duration)
                {
                    w.WriteNumber("durationMs", Round(duration));
                }

                // Written only for a row that stands for several coalesced calls.
                if (record.CallCount > 1)
                {
                    // callCount appears only for a row that stands for more than one call, and its
                    // total duration only when one was recorded.
                    w.WriteNumber("callCount", record.CallCount);
                    if (record.TotalDurationMs is { } total)
                    {
                        w.WriteNumber("totalMs", Round(total));
                    }
                }

                // The succeeded flag is always written; the error text is added only when present.
                w.WriteBoolean("succeeded", record.Succeeded);
                if (record.Error is not null)
                {
                    w.WriteString("error", record.Error);
                }

                if (record.ComponentInstanceId is { } componentId)
                {
                    w.WriteNumber("componentInstanceId", componentId);
                    w.WriteString("componentName", record.ComponentName);
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
        }

        w.WriteEndObject();
    }

    /// <summary>
    /// Writes one object per state provider; the change history with its diffs is included only
    /// when includeHistory is set.
    /// </summary>
    private static void WriteState(Utf8JsonWriter w, BevToolsSession session, bool includeHistory)
    {
        w.WriteStartArray("state");
        foreach (var provider in session.State.Entries)
        {
            w.WriteStartObject();
            w.WriteString("provider", provider.Name);
            w.WriteString("description", provider.Description);
            w.WriteString("origin", provider.Origin);
            w.WriteNumber("changeCount", provider.ChangeCount);
            if (provider.LastChangedAt is { } lastChangedAt)
            {
                w.WriteString("lastChangedAt", lastChangedAt);
            }

            if (provider.Error is not null)
            {
                w.WriteString("error", provider.Error);
            }

            if (includeHistory)
            {
                w.WriteStartArray("changes");
                foreach (var change in provider.Changes)
                {
                    w.WriteStartObject();
                    w.WriteNumber("id", change.Id);
                    w.WriteString("at", change.At);
                    if (change.Action is not null)
                    {
                        w.WriteString("action", change.Action);
                    }

                    if (change.Detail is not null)
                    {
                        w.WriteString("detail", change.Detail);
                    }

                    if (change.TriggerEventId is not null)
                    {
                        // The trigger id is written only when the change was linked to a timeline
                        // event.
                        w.WriteNumber("triggerEventId", change.TriggerEventId.Value);
                    }

                    if (change.RestoreToken is not null)
                    {
                        // Only a restorable flag is exported; the restore token itself never
                        // enters the file, and a change without one simply has no flag.
                        w.WriteBoolean("restorable", true);
                    }

                    // The diff array is always present for a change, empty when it recorded no
                    // entries; before and after are written as strings.
                    w.WriteStartArray("diff");
                    foreach (var entry in change.Changes)
                    {
                        w.WriteStartObject();
                        w.WriteString("path", entry.Path);
                        w.WriteString("kind", entry.Kind);
                        w.WriteString("before", entry.Before);
                        w.WriteString("after", entry.After);
                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                    w.WriteEndObject();
                }

                w.WriteEndArray();
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Writes every finding passed in, dismissed or not, using the effective fingerprint so the
    /// same finding can be matched across exports.
    /// </summary>
    private static void WriteDiagnostics(Utf8JsonWriter w, BevToolsDiagnosticRecord[] findings)
    {
        w.WriteStartArray("diagnostics");
        foreach (var record in findings)
        {
            var diagnostic = record.Diagnostic;
            w.WriteStartObject();
            w.WriteString("ruleId", diagnostic.RuleId);
            w.WriteString("severity", diagnostic.Severity.ToString());
            w.WriteString("title", diagnostic.Title);
            w.WriteString("evidence", diagnostic.Evidence);
            if (diagnostic.Suggestion is not null)
            {
                w.WriteString("suggestion", diagnostic.Suggestion);
            }

            w.WriteString("fingerprint", diagnostic.EffectiveFingerprint);
            if (diagnostic.ComponentInstanceId is { } componentId)
            {
                w.WriteNumber("componentInstanceId", componentId);
            }

            w.WriteString("firstSeen", record.FirstSeen);
            w.WriteString("lastSeen", record.LastSeen);
            w.WriteBoolean("dismissed", record.Dismissed);

            // Related event ids are written only when the list has at least one id.
            if (diagnostic.RelatedEventIds is { Count: > 0 })
            {
                w.WriteStartArray("relatedEventIds");
                foreach (var eventId in diagnostic.RelatedEventIds)
                {
                    w.WriteNumberValue(eventId);
                }

                w.WriteEndArray();
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Each optional browser reading is omitted when null, so absence means not read, while the
    /// counters below are always written.
    /// </summary>
    private static void WriteBrowser(Utf8JsonWriter w, BevToolsBrowserState browser)
    {
        w.WriteStartObject("browser");
        w.WriteBoolean("bridgeAttached", browser.BridgeAttached);
        if (browser.BridgeError is not null)
        {
            w.WriteString("bridgeError", browser.BridgeError);
        }

        // Null is "not read", which must not reach a reader as "0 problems found";
        // an empty array is a real reading: the page passed.
        if (browser.Accessibility is { } findings)
        {
            w.WriteStartArray("accessibility");
            foreach (var finding in findings)
            {
                w.WriteStartObject();
                w.WriteString("rule", finding.Rule);
                w.WriteString("wcag", finding.Wcag);
                w.WriteString("element", finding.Element);
                w.WriteString("component", finding.Component);
                w.WriteString("message", finding.Message);
                w.WriteEndObject();
            }

            w.WriteEndArray();
        }

        if (browser.AppStorage is { } storage)
        {
            // Within storage, usage, quota and persisted each appear only when the browser
            // reported them.
            w.WriteStartObject("storage");

            // When the counts were read, not when the export was generated: a
            // saved report must not pose as current.
            if (browser.StorageReadAt is { } readAt)
            {
                w.WriteString("readAt", readAt);
            }

            if (storage.UsageBytes is { } usage)
            {
                w.WriteNumber("usageBytes", usage);
            }

            if (storage.QuotaBytes is { } quota)
            {
                w.WriteNumber("quotaBytes", quota);
            }

            if (storage.Persisted is { } persisted)
            {
                w.WriteBoolean("persisted", persisted);
            }

            w.WriteStartArray("cookies");
            foreach (var cookie in storage.Cookies)
            {
                w.WriteStartObject();
                w.WriteString("name", cookie.Name);

                // Names only, never values: a developer's production cookie is
                // the last thing that belongs in the attached session file.
                w.WriteNumber("size", cookie.Size);
                w.WriteEndObject();
            }

            w.WriteEndArray();

            if (storage.IndexedDb is { } databases)
            {
                // Each optional storage list is written only when it was read; an empty list still
                // produces an empty array.
                w.WriteStartArray("indexedDb");
                foreach (var database in databases)
                {
                    w.WriteStartObject();
                    w.WriteString("name", database.Name);
                    w.WriteNumber("version", database.Version);
                    w.WriteEndObject();
                }

                w.WriteEndArray();
            }

            if (storage.Caches is { } caches)
            {
                w.WriteStartArray("caches");
                foreach (var cache in caches)
                {
                    w.WriteStartObject();
                    w.WriteString("name", cache.Name);
                    w.WriteNumber("entries", cache.Entries);
                    w.WriteEndObject();
                }

                w.WriteEndArray();
            }

            if (storage.ServiceWorkers is { } workers)
            {
                w.WriteStartArray("serviceWorkers");
                foreach (var worker in workers)
                {
                    w.WriteStartObject();
                    w.WriteString("scope", worker.Scope);
                    w.WriteString("active", worker.Active);
                    w.WriteString("waiting", worker.Waiting);
                    w.WriteString("installing", worker.Installing);
                    w.WriteEndObject();
                }

                w.WriteEndArray();
                // The controller is written only when the service-worker list was read, and may be
                // null.
                w.WriteString("controller", storage.Controller);
            }

            w.WriteEndObject();
        }

        var responsiveness = browser.Responsiveness;
        // The responsiveness object is omitted unless at least one interaction or long frame was
        // counted.
        if (responsiveness.InteractionCount > 0 || responsiveness.LongFrameCount > 0)
        {
            w.WriteStartObject("responsiveness");
            w.WriteNumber("interactions", responsiveness.InteractionCount);
            if (responsiveness.InteractionToNextPaintMs is { } worst)
            {
                // With 25,000 interactions the figure is reported over 10,000; with 37 it is
                // reported over 37.
                w.WriteNumber("interactionToNextPaintMs", Round(worst));

                // How many interactions the figure was taken over, capped at 10,000.
                w.WriteNumber("interactionToNextPaintOver", Math.Min(responsiveness.InteractionCount, 10000));
            }

            w.WriteNumber("longFrames", responsiveness.LongFrameCount);
            w.WriteNumber("totalBlockingMs", Round(responsiveness.TotalBlockingMs));
            w.WriteNumber("longestFrameMs", Round(responsiveness.LongestFrameMs));

            w.WriteStartArray("recentInteractions");
            // Reverse then Take keeps the last 50 interactions of the list, last one first; long
            // frames below use the same rule.
            foreach (var interaction in responsiveness.Interactions.Reverse().Take(50))
            {
                w.WriteStartObject();
                w.WriteString("at", interaction.At);
                w.WriteString("name", interaction.Name);
                w.WriteString("target", interaction.Target);
                w.WriteNumber("durationMs", Round(interaction.DurationMs));
                w.WriteNumber("inputDelayMs", Round(interaction.InputDelayMs));
                w.WriteNumber("processingMs", Round(interaction.ProcessingMs));
                w.WriteNumber("presentationMs", Round(interaction.PresentationMs));
                if (interaction.HandlerTitle is not null)
                {
                    w.WriteString("handler", interaction.HandlerTitle);
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();

            w.WriteStartArray("recentLongFrames");
            foreach (var frame in responsiveness.Frames.Reverse().Take(50))
            {
                w.WriteStartObject();
                w.WriteString("at", frame.At);
                w.WriteNumber("durationMs", Round(frame.DurationMs));
                w.WriteNumber("blockingMs", Round(frame.BlockingMs));

                // BevTools' own share of this frame, written only when it has any.
                if (frame.OwnMs > 0d)
                {
                    w.WriteNumber("bevToolsMs", Round(frame.OwnMs));
                }

                // The detail text comes from BevToolsResponsiveness.Describe for each frame.
                w.WriteString("detail", BevToolsResponsiveness.Describe(frame));
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        if (browser.Online is { } online)
        {
            // The online flag is written only when the browser reported it, so its absence means
            // unknown rather than offline.
            w.WriteBoolean("online", online);
        }

        w.WriteString("visibility", browser.Visibility);
        w.WriteString("userAgent", browser.UserAgent);
        w.WriteString("reconnectState", browser.ReconnectState);
        w.WriteNumber("reconnectCount", browser.ReconnectCount);
        w.WriteNumber("jsErrorCount", browser.JsErrorCount);
        w.WriteNumber("jsToDotNetCalls", browser.JsToDotNetCalls);
        w.WriteNumber("jsToDotNetUnlisted", browser.JsToDotNetUnlisted);
        if (browser.JsHeapUsedMb is { } heap)
        {
            w.WriteNumber("jsHeapUsedMb", Round(heap));
        }

        if (browser.NavigationLoadMs is { } loadMs)
        {
            w.WriteNumber("navigationLoadMs", Round(loadMs));
        }

        w.WriteNumber("enhancedNavigations", browser.EnhancedNavigations);
        w.WriteNumber("resourceLoadErrors", browser.ResourceLoadErrors);
        w.WriteNumber("cspViolations", browser.CspViolations);

        w.WriteStartArray("sockets");
        // Every socket gets its traffic stats, render-batch totals and per-message breakdown.
        foreach (var socket in browser.Sockets)
        {
            w.WriteStartObject();
            w.WriteNumber("id", socket.Id);
            w.WriteString("url", socket.Url);
            w.WriteString("kind", socket.Kind);
            w.WriteString("protocol", socket.Protocol);
            w.WriteBoolean("closed", socket.IsClosed);
            if (socket.CloseCode is { } code)
            {
                w.WriteNumber("closeCode", code);
            }

            // Sent, received and BevTools' own traffic share one shape through WriteStat.
            WriteStat(w, "sent", socket.Sent);
            WriteStat(w, "received", socket.Received);
            WriteStat(w, "bevTools", socket.Own);

            w.WriteStartObject("renderBatches");
            w.WriteNumber("count", socket.RenderBatches.Count);
            w.WriteNumber("bytes", socket.RenderBatches.Bytes);
            w.WriteNumber("maxBytes", socket.RenderBatches.MaxBytes);
            w.WriteNumber("applyMs", Round(socket.RenderBatches.ApplyMs));
            w.WriteNumber("maxApplyMs", Round(socket.RenderBatches.MaxApplyMs));
            w.WriteNumber("bevToolsOnly", socket.RenderBatches.BevTools);
            w.WriteEndObject();

            w.WriteStartObject("messages");
            // Each message entry becomes a property named after its method, ordered by bytes with
            // the largest first.
            foreach (var (method, stat) in socket.Messages.OrderByDescending(m => m.Value.Bytes))
            {
                WriteStat(w, method, stat);
            }

            w.WriteEndObject();
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes one named object with a count, total bytes and the largest single size.
    /// </summary>
    private static void WriteStat(Utf8JsonWriter w, string name, BevToolsMessageStat stat)
    {
        w.WriteStartObject(name);
        w.WriteNumber("count", stat.Count);
        w.WriteNumber("bytes", stat.Bytes);
        w.WriteNumber("maxBytes", stat.MaxBytes);
        w.WriteEndObject();
    }

    /// <summary>
    /// Discover runs before enumeration and updates the session's form registry as a side effect of
    /// exporting.
    /// </summary>
    private static void WriteForms(Utf8JsonWriter w, BevToolsSession session)
    {
        // Forms attached after the last render must still appear.
        session.Forms.Discover();

        w.WriteStartArray("forms");
        foreach (var form in session.Forms.Forms())
        {
            w.WriteStartObject();
            w.WriteString("model", form.ModelType);
            w.WriteString("owner", form.OwnerName);
            if (form.OwnerInstanceId is { } ownerId)
            {
                w.WriteNumber("ownerInstanceId", ownerId);
            }

            // Validator, display and attribute lists are always written as arrays, empty when a
            // form has none.
            WriteStrings(w, "validators", form.Validators);
            WriteStrings(w, "messageDisplays", form.MessageDisplays);
            WriteStrings(w, "validationAttributes", form.ValidationAttributes);
            w.WriteBoolean("modified", form.Modified);
            w.WriteNumber("messages", form.MessageCount);
            w.WriteNumber("validations", form.Validations);
            if (form.LastValidationPassed is { } validationPassed)
            {
                // The last validation result is written only when the form has been validated at
                // least once.
                w.WriteBoolean("lastValidationPassed", validationPassed);
            }

            w.WriteStartArray("fields");
            foreach (var field in form.Fields)
            {
                w.WriteStartObject();
                w.WriteString("name", field.Name);
                w.WriteBoolean("modified", field.Modified);
                w.WriteNumber("changes", field.Changes);
                WriteStrings(w, "messages", field.Messages);
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Always writes the array, even when the list is empty.
    /// </summary>
    private static void WriteStrings(Utf8JsonWriter w, string name, IReadOnlyList<string> values)
    {
        w.WriteStartArray(name);
        foreach (var value in values)
        {
            w.WriteStringValue(value);
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// If the read throws, routing is written as a string instead of an object, so a consumer must
    /// accept both shapes under this key.
    /// </summary>
    private static void WriteRouting(Utf8JsonWriter w, BevToolsSession session)
    {
        BevToolsRoutingSnapshot routing;
        try
        {
            routing = BevToolsRoutingReader.Read(session);
        }
        catch (Exception exception)
        {
            // A routing read that fails must not sink the whole export — it
            // says why instead, and the file still downloads.
            w.WriteString("routing", "«could not be read: " + exception.GetType().Name + "»");
            return;
        }

        // The current page is written first, then the source the route table came from, then every
        // route.
        w.WriteStartObject("routing");
        var current = routing.Current;
        w.WriteStartObject("current");
        w.WriteString("uri", current.Uri);
        w.WriteString("page", current.PageType);
        w.WriteString("template", current.Template);
        w.WriteBoolean("templateInferred", current.TemplateInferred);
        w.WriteString("layout", current.Layout);
        w.WriteString("source", current.Source);
        // Route values and query pairs each become an object whose property names are the keys.
        WritePairs(w, "routeValues", current.RouteValues);
        WritePairs(w, "query", current.Query);
        w.WriteEndObject();

        w.WriteString("routesSource", routing.RoutesSource);
        w.WriteStartArray("routes");
        foreach (var route in routing.Routes)
        {
            w.WriteStartObject();
            w.WriteStartArray("templates");
            foreach (var template in route.Templates)
            {
                w.WriteStringValue(template);
            }

            w.WriteEndArray();
            w.WriteString("page", route.PageType);
            w.WriteString("assembly", route.Assembly);
            // Authorization is written only when roles exist, and allowAnonymous only when true,
            // so absence means empty or false.
            if (route.Authorization.Count > 0)
            {
                w.WriteStartArray("authorization");
                foreach (var role in route.Authorization)
                {
                    w.WriteStringValue(role);
                }

                w.WriteEndArray();
            }

            if (route.AllowAnonymous)
            {
                w.WriteBoolean("allowAnonymous", true);
            }

            if (route.RenderMode is not null)
            {
                w.WriteString("renderMode", route.RenderMode);
            }

            if (route.Layout is not null)
            {
                w.WriteString("layout", route.Layout);
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Each pair becomes a string property named by its key, in list order.
    /// </summary>
    private static void WritePairs(Utf8JsonWriter w, string name, IReadOnlyList<KeyValuePair<string, string>> pairs)
    {
        w.WriteStartObject(name);
        foreach (var (key, value) in pairs)
        {
            w.WriteString(key, value);
        }

        w.WriteEndObject();
    }

    /// <summary>
    /// An empty sample list writes no memory key at all, so the full-collection list below is also
    /// left out.
    /// </summary>
    private static void WriteMemory(Utf8JsonWriter w, BevToolsMemoryTrend memory)
    {
        var samples = memory.Samples;
        if (samples.Length == 0)
        {
            return; // no memory API: say nothing rather than a flat zero
        }

        w.WriteStartObject("memory");
        w.WriteStartArray("samples");

        // Decimated to a sane export size: a few hours of frames would otherwise
        // dominate the whole file with numbers nobody reads off a sparkline.
        var step = Math.Max(1, (samples.Length + 119) / 120);
        // The step caps the samples at 120. With 120 samples the step is 1 and all are kept; with
        // 121 it is 2 and 61 are kept; with 1,000 it is 9, giving positions 0, 9 through 999,
        // which is 112 samples. The first sample is always included.
        for (var i = 0; i < samples.Length; i += step)
        {
            var s = samples[i];
            w.WriteStartObject();
            w.WriteString("at", s.At);
            w.WriteNumber("heapBytes", s.HeapBytes);
            w.WriteNumber("fullCollections", s.FullCollections);
            if (s.LinearMemoryBytes is { } linear)
            {
                w.WriteNumber("linearMemoryBytes", linear);
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();

        // Each full collection on its own, not only as a count in the samples.
        w.WriteStartArray("fullCollections");
        // Full collections are not decimated, so every recorded one is listed.
        foreach (var full in memory.FullCollections)
        {
            w.WriteStartObject();
            w.WriteString("at", full.At);
            w.WriteNumber("heapAfterBytes", full.HeapAfterBytes);
            w.WriteBoolean("exact", full.Exact);
            if (full.PauseMs is { } pause)
            {
                w.WriteNumber("pauseMs", Round(pause));
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes the sections built by BevToolsRuntimeInfo.Build in the order it returns them, each
    /// with its facts.
    /// </summary>
    private static void WriteRuntime(Utf8JsonWriter w, BevToolsSession session)
    {
        w.WriteStartArray("runtime");
        foreach (var section in BevToolsRuntimeInfo.Build(session))
        {
            w.WriteStartObject();
            w.WriteString("title", section.Title);
            w.WriteString("scope", section.Scope);
            w.WriteStartArray("facts");
            foreach (var fact in section.Facts)
            {
                w.WriteStartObject();
                w.WriteString("name", fact.Name);
                w.WriteString("value", fact.Value);
                if (fact.Hint is not null)
                {
                    w.WriteString("hint", fact.Hint);
                }

                w.WriteString("severity", fact.Severity.ToString());
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Options for the export's own nested objects: <see cref="BevToolsPrerenderSummary"/>
    /// and its records are PascalCase by default, while every other object in
    /// this document is camelCase — one convention per document, so a consumer
    /// does not special-case this one section.
    /// </summary>
    private static readonly JsonSerializerOptions PrerenderJson = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Writes nothing when the summary is null.
    /// </summary>
    private static void WritePrerender(Utf8JsonWriter w, BevToolsPrerenderSummary? prerender)
    {
        if (prerender is null)
        {
            return; // server render not detected, or not derivable on this platform
        }

        // A view over platform timing, not protocol traffic — nested under one
        // key rather than woven into the HTTP records, so a consumer that never
        // asked for it still sees the same `http` it always did.
        w.WritePropertyName("prerender");
        // The property name is written first, then the serializer writes the summary as that
        // property's value, using the web defaults' camelCase naming.
        JsonSerializer.Serialize(w, prerender, PrerenderJson);
    }

    /// <summary>
    /// Works through the value in order: describe it, honour redaction, expand string lists, write
    /// primitives natively, and otherwise fall back to the display text. Redaction is checked
    /// before any type test, so even a plain string under a redacted key is masked.
    /// </summary>
    private static void WriteValue(Utf8JsonWriter w, string key, object? value, BevToolsObjectInspector inspector, IReadOnlyDictionary<string, object?>? data)
    {
        BevToolsInspectedNode node;
        try
        {
            // Describing can throw for some payload types; the catch below turns that into a
            // placeholder string for this key only.
            node = inspector.DescribeMetadata(key, value);
        }
        catch (Exception exception)
        {
            // A payload type can refuse to describe itself. One unrepresentable
            // value must not lose the rest of the downloaded document.
            w.WriteString(key, "«inspection threw " + exception.GetType().Name + "»");
            return;
        }

        if (node.Kind == BevToolsNodeKind.Redacted)
        {
            // Only two labels can come out: an exact hidden display keeps its label, and every
            // other redacted display becomes the generic one, so the inspector's own display text
            // never reaches the file.
            w.WriteString(key, node.Display == "«hidden»" ? "«hidden»" : "«redacted»");
            return;
        }

        // A list of strings is written as an array of the inspector's items,
        // at most 100 of them, when the inspector offers any.
        if (value is IEnumerable<string>
            && inspector.EventDataItems(data, key, value) is { } lines)
        {
            // A plain string is not an IEnumerable of strings, so it skips this branch. When
            // EventDataItems returns null, the value falls through to the type switch.
            w.WriteStartArray(key);
            foreach (var line in lines.Take(100))
            {
                w.WriteStringValue(line);
            }

            w.WriteEndArray();
            return;
        }

        switch (value)
        {
            case null:
                w.WriteNull(key);
                return;
            case string s:
                w.WriteString(key, s);
                return;
            case bool b:
                w.WriteBoolean(key, b);
                return;
            case int n:
                w.WriteNumber(key, n);
                return;
            case long n:
                w.WriteNumber(key, n);
                return;
            // NaN and infinities skip this case, because Utf8JsonWriter rejects non-finite
            // numbers, and end up as display text instead.
            case double n when double.IsFinite(n):
                w.WriteNumber(key, Round(n));
                return;
            case float n when float.IsFinite(n):
                w.WriteNumber(key, Round(n));
                return;
            // Decimals are written exactly, without the three-decimal rounding applied to doubles
            // and floats.
            case decimal n:
                w.WriteNumber(key, n);
                return;
            case DateTimeOffset d:
                w.WriteString(key, d);
                return;
            // DateTime and DateTimeOffset both go out as ISO 8601 strings through the writer's own
            // formatting.
            case DateTime d:
                w.WriteString(key, d);
                return;
        }

        // Everything else is written as the inspector's display string, cut
        // at 500 characters.
        var display = node.Display;
        // An 800-character display becomes its first 500 characters followed by an ellipsis, 501
        // characters in all.
        w.WriteString(key, display.Length > 500 ? display[..500] + "…" : display);
    }

    /// <summary>
    /// Rounds to three decimals with Math.Round's default midpoint rule, so 12.34567 becomes
    /// 12.346.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 3);

    /// <summary>
    /// Converts to UTC first, so any offset in the input is normalized, then prints to the second
    /// with a literal Z.
    /// </summary>
    private static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prints UTC time of day to the millisecond with no date, so entries from different days share
    /// one format.
    /// </summary>
    private static string Time(DateTimeOffset t) => t.ToUniversalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Picks precision by magnitude: 3.456 prints "3.46 ms", 245.67 prints "245.7 ms", and 1,534
    /// prints "1.53 s". Formatting can round past a boundary, so 9.996 prints "10.00 ms".
    /// </summary>
    private static string Ms(double ms) => ms < 10 ? ms.ToString("0.00", CultureInfo.InvariantCulture) + " ms"
        : ms < 1000 ? ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms"
        : (ms / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " s";
}
