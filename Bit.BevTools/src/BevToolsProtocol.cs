/*
 * Turns one client request, named by a method string with a JSON argument text, into one compact
 * JSON object string, and never lets a handler's exception escape to the transport. Handle checks
 * that the session is live, parses the arguments once into a detached element and dispatches on
 * the method name; an exception from parsing or from any handler becomes an error object. Handlers
 * read their arguments through the lenient Long, String and Bool readers, which give null for a
 * missing or wrongly typed value, and build replies through Write, which wraps what they write in
 * a single top-level object. Snapshot and Batch close the render tracker's open batch before
 * reading. Inspect, Expand and Locate look a component up by instance id and refuse records
 * flagged IsBevTools. Row and render lists are capped by the class constants, and path lengths and
 * ordinals by fixed bounds.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Bit.BevTools.SourceMap;

namespace Bit.BevTools;

/// <summary>
/// The command vocabulary of a live session, shared by every transport a client attaches through.
///
/// <para>
/// What can be done is decided here, so the transports cannot drift apart: none of them contains any
/// BevTools logic of its own. Every handler either reads already-captured data or applies a small,
/// explicit change to the running application through <c>command</c>. Component values are read only
/// <b>by instance id</b>, through the session's inspector. There is no method that runs expression text
/// supplied by a peer or fetches a source file a peer named.
/// </para>
///
/// <para>
/// Requests and responses are one line of JSON. The snapshot a request returns is the export's own
/// <c>BevToolsSessionExporter.ToJson</c> tree, which therefore needs no second serialiser here that
/// could drift from it. Malformed input, an unknown handle and a missing component are answers
/// (<c>"error"</c>), never exceptions.
/// </para>
/// </summary>
public static class BevToolsProtocol
{
    /// <summary>Versions the whole interface. Raise it for any incompatible change.</summary>
    public const int Version = 1;

    /// <summary>How many recent renders an inspection returns, so no walk is uncapped.</summary>
    private const int RecentRenders = 30;

    /// <summary>
    /// How many rows a <c>batch</c> tree or timeline carries; the rest are counted as <c>omitted</c>,
    /// so a wide cascade does not become an unbounded response.
    /// </summary>
    private const int MaxBatchRows = 300;

    /// <summary>
    /// Relaxed escaping leaves characters such as &lt;, &gt; and non-ASCII text unescaped, so names
    /// and messages stay readable in the output. The options leave indentation off, so every reply
    /// is a single line.
    /// </summary>
    static readonly JsonWriterOptions Compact = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Answers one request: the JSON to send back, always one object.</summary>
    public static string Handle(BevToolsSession session, string method, string arguments)
    {
        // A null session throws before the try block, so it is the one failure that is not turned
        // into an error answer.
        ArgumentNullException.ThrowIfNull(session);

        // A disabled or disposed session is refused before the arguments are parsed or any handler
        // runs.
        if (!session.IsEnabled || session.IsDisposed)
        {
            return Error("BevTools is not running in this session.");
        }

        // A default JsonElement has ValueKind Undefined, and every argument reader first checks
        // for Object. A missing or empty argument text therefore reads as all arguments absent.
        var args = default(JsonElement);
        try
        {
            if (!string.IsNullOrEmpty(arguments))
            {
                // Clone detaches the root from the parsed document so the element outlives it.
                // Text that is not JSON throws here and becomes an error answer below. A literal
                // null or an array parses, but reads as no arguments because it is not an object.
                args = JsonDocument.Parse(arguments).RootElement.Clone();
            }

            // Method names are matched exactly and case-sensitively, so "Hello" reaches the
            // unknown-method error.
            return method switch
            {
                "hello" => Hello(session),
                "snapshot" => Snapshot(session, args),
                "inspect" => Inspect(session, args),
                "expand" => Expand(session, args),
                "command" => Command(session, args),
                "export" => Export(session, args),
                "locate" => Locate(session, args),
                "resolve" => Resolve(session, args),
                "batch" => Batch(session, args),
                _ => Error($"Unknown method '{method}'."),
            };
        }
        catch (Exception exception)
        {
            // The exception type name and its redacted message become the error text. The reply is
            // still one object, whether parsing or a handler threw.
            return Error(exception.GetType().Name + ": " + BevToolsRedactor.RedactText(exception.Message));
        }
    }

    // ----- Methods -----

    /// <summary>The session header, small enough for a tool to ask before it decides to do anything else.</summary>
    static string Hello(BevToolsSession session) => Write(w =>
    {
        w.WriteNumber("protocol", 1);
        // WriteString with a null value writes a JSON null, so an assembly without a version still
        // yields the bevToolsVersion property.
        w.WriteNumber("sessionId", session.Id);
        w.WriteNumber("version", session.Version);
        w.WriteString("platform", session.Platform);
        w.WriteString("renderMode", session.RenderModeName);
        w.WriteBoolean("interactive", session.IsInteractive);
        w.WriteBoolean("capturing", session.IsCapturing);
        w.WriteString("valueAccess", session.ValueAccess.ToString());
        w.WriteString("startedAt", session.StartedAt);
        w.WriteString("bevToolsVersion", typeof(BevToolsProtocol).Assembly.GetName().Version?.ToString());
        w.WriteString("runtime", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        w.WriteString("exportFormat", "bit-bevtools/1");
    });

    /// <summary>
    /// The session as the export renders it, or only its version when nothing changed since the
    /// version the client passed as <c>since</c>.
    /// </summary>
    static string Snapshot(BevToolsSession session, JsonElement args)
    {
        // An absent, non-integer or fractional since gives null, which always leads to the full
        // snapshot.
        var since = Long(args, "since");

        // These three updates run before the version comparison, so the comparison and the export
        // both see the session after them.
        session.RenderTracker.CloseBatch();
        session.Components.Refresh(false);
        session.Diagnostics.Evaluate(false);

        // If a client passes since 42 and the session version is 42, the reply is only
        // {"unchanged":true,"version":42}. If it passes 41, or omits since, the full export
        // follows.
        if (since.HasValue && since.GetValueOrDefault() == session.Version)
        {
            return Write(w =>
            {
                w.WriteBoolean("unchanged", true);
                w.WriteNumber("version", session.Version);
            });
        }

        // Null means no section filter. A sections value that is not an array leaves the filter
        // null, and non-string entries in the array are skipped.
        HashSet<string>? wantedSections = null;
        if (args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty("sections", out var sections)
            && sections.ValueKind == JsonValueKind.Array)
        {
            wantedSections = sections.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString())
                .ToHashSet(StringComparer.Ordinal)!;
        }

        // The profile is included only when "profile" is named in sections, so a request without a
        // sections array gets no profile. timelineAfter is passed through as an event id.
        var export = BevToolsSessionExporter.ToJson(
            session,
            new() { Indented = false, TimelineAfterEventId = Long(args, "timelineAfter"), Sections = wantedSections, IncludeProfile = wantedSections?.Contains("profile") == true });
        // The version is read after the export is built. The client sends it back as since on its
        // next request.
        var version = session.Version;

        return Write(w =>
        {
            w.WriteNumber("version", version);
            w.WritePropertyName("session");
            // The export text is inserted as-is, without re-parsing, because validation is
            // skipped. This relies on ToJson returning exactly one JSON value.
            w.WriteRawValue(export, true);
        });
    }

    /// <summary>The full detail of one component, read live this instant.</summary>
    static string Inspect(BevToolsSession session, JsonElement args)
    {
        // A missing id, an unknown id and a record flagged IsBevTools all get the same "No such
        // component." answer.
        if (Long(args, "instanceId") is not { } id || session.Components.Get(id) is not { IsBevTools: false } record)
        {
            return Error("No such component.");
        }

        session.InspectExternally(record);

        var component = record.Component;
        var (parameters, cascading, injected) = BevToolsComponentMembers.Of(record.Type);
        var graph = session.Registry.ServiceGraph;
        // Maps each component id to a live record so the wiring reader can name child components.
        // When records share an id, the last one in enumeration order wins.
        var byComponentId = session.Components.All
            .Where(c => c.ComponentId is not null && !c.IsDisposed)
            .GroupBy(c => c.ComponentId!.Value)
            .ToDictionary(g => g.Key, g => g.Last());

        // The lookup gives null for an id with no live record.
        var wiring = BevToolsComponentWiringReader.Read(record, cid => byComponentId.GetValueOrDefault(cid));

        // Where the component's source lives, mapped through this session's symbols.
        var templateUrl = session.Options.Ui.EditorUrlTemplate;

        return Write(w =>
        {
            w.WriteNumber("instanceId", record.InstanceId);
            w.WriteString("type", record.TypeName);
            w.WriteString("displayName", record.DisplayName);
            w.WriteString("assembly", record.Type.Assembly.GetName().Name);
            w.WriteString("source", BevToolsFmt.ComponentFile(record.Type));
            WriteSources(w, "sources", BevToolsSourceLocator.Of(record.Type, templateUrl));
            // When the assembly's symbols still have to be downloaded, the session is asked to
            // fetch them and the reply says sourcesPending, so a client can ask again later for
            // mapped sources.
            if (BevToolsSourceLocator.NeedsDownload(record.Type.Assembly))
            {
                session.WantSymbols(record.Type.Assembly);
                w.WriteBoolean("sourcesPending", true);
            }
            if (record.ParentInstanceId is { } parent)
            {
                w.WriteNumber("parentInstanceId", parent);
            }
            w.WriteString("renderMode", record.RenderModeName);
            // The walk only runs when the record has no render mode of its own, and the nearest
            // ancestor with one wins. For example, a component with no mode under a parent with
            // mode "Server" reports inheritedRenderMode "Server" and inheritedFrom the parent's
            // instance id.
            for (var ancestor = record.Parent; ancestor is not null && record.RenderModeName is null; ancestor = ancestor.Parent)
            {
                if (ancestor.RenderModeName is { } inherited)
                {
                    w.WriteString("inheritedRenderMode", inherited);
                    w.WriteNumber("inheritedFrom", ancestor.InstanceId);
                    break;
                }
            }
            w.WriteBoolean("disposed", record.IsDisposed);
            w.WriteBoolean("instrumented", record.IsInstrumented);
            w.WriteString("instrumentationNote", record.InstrumentationNote);

            w.WriteNumber("renders", record.RenderCount);
            // Millisecond timings are rounded to three decimals, which is microsecond resolution.
            w.WriteNumber("totalRenderMs", Math.Round(record.TotalRenderMs, 3));
            w.WriteNumber("maxRenderMs", Math.Round(record.MaxRenderMs, 3));
            w.WriteNumber("lastRenderMs", Math.Round(record.LastRenderMs, 3));
            w.WriteNumber("forcedRenders", record.ParentRendersWithUnchangedParameters);
            w.WriteNumber("comparedRenders", record.RendersWithComparedParameters);
            w.WriteString("createdAt", record.CreatedAt);
            WriteTime(w, "firstRenderAt", record.FirstRenderAt);
            WriteTime(w, "lastRenderAt", record.LastRenderAt);
            WriteTime(w, "disposedAt", record.DisposedAt);

            w.WriteStartObject("causes");
            // Only causes with a non-zero count are written, so a component that never rendered
            // gets an empty causes object.
            foreach (var cause in Enum.GetValues<BevToolsRenderCause>())
            {
                var n = record.RendersByCause(cause);
                if (n > 0)
                {
                    w.WriteNumber(BevToolsRenderCauseNames.Of(cause), n);
                }
            }
            w.WriteEndObject();

            w.WriteStartArray("recentRenders");
            // Reverse and then Take keep the last 30 stored samples, written in reverse of stored
            // order.
            foreach (var sample in record.Renders.Reverse().Take(RecentRenders))
            {
                w.WriteStartObject();
                w.WriteString("at", sample.At);
                w.WriteNumber("durationMs", Math.Round(sample.DurationMs, 3));
                w.WriteString("cause", BevToolsRenderCauseNames.Of(sample.Cause));
                w.WriteString("detail", sample.CauseDetail);
                w.WriteNumber("batch", sample.BatchId);
                w.WriteNumber("eventId", sample.EventId);
                w.WriteBoolean("forced", sample.IsWastedRender);
                w.WriteBoolean("failed", sample.Failed);
                // A null list omits the property entirely, so an absent changedParameters is
                // different from an empty array.
                WriteStrings(w, "changedParameters", sample.ChangedParameters);
                WriteStrings(w, "changedState", sample.ChangedState);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            // Each value is read through SafeGet and described with an empty path prefix, so node
            // paths start at the member. Expand receives these names back as its name argument.
            WriteNodes(w, "parameters", parameters.Select(p
                => session.Inspector.Describe(p.Name, BevToolsComponentMembers.SafeGet(p, component), "", p)));
            WriteNodes(w, "cascading", cascading.Select(p
                => session.Inspector.Describe(p.Name, BevToolsComponentMembers.SafeGet(p, component), "", p)));
            // Each field tuple carries the member to read, the name to show and the member handed
            // to Describe.
            WriteNodes(w, "state", BevToolsComponentStateReader.Fields(record.Type)
                .Select(f => session.Inspector.Describe(f.Item2, BevToolsComponentMembers.SafeGet(f.Item1, component), "", f.Item3)));

            w.WriteStartArray("services");
            foreach (var property in injected)
            {
                // Takes the last non-keyed registration whose service type is exactly the property
                // type. It is null when there is no service graph or no match.
                var served = graph?.Services.LastOrDefault(s => s.ServiceType == property.PropertyType && !s.IsKeyed);
                var value = BevToolsComponentMembers.SafeGet(property, component);
                w.WriteStartObject();
                w.WriteString("name", property.Name);
                w.WriteString("service", BevToolsTypeNames.Short(property.PropertyType));
                w.WriteString("lifetime", served is null ? null : BevToolsFmt.Lifetime(served.Lifetime));
                // The type of the injected instance is preferred. A tracking JS runtime reports
                // the type of the runtime it wraps, with a suffix. Only a null property value
                // falls back to the registered implementation name.
                w.WriteString("implementation", value is BevToolsTrackingJSRuntime
                    ? BevToolsTypeNames.Short(((BevToolsTrackingJSRuntime)value).Inner.GetType()) + " (tracked by BevTools)"
                    : value is not null ? BevToolsTypeNames.Short(value.GetType()) : served?.ImplementationName);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartObject("wiring");
            w.WriteNumber("total", wiring.TotalBindings);
            w.WriteString("unavailable", wiring.Unavailable);
            w.WriteStartArray("bindings");
            foreach (var binding in wiring.Bindings)
            {
                w.WriteStartObject();
                w.WriteString("target", binding.Target);
                w.WriteString("event", binding.Event);
                w.WriteString("handler", binding.Handler);
                // handlerSource is written only when the handler method exists and its source
                // location can be mapped. Otherwise the binding carries no source property.
                if (binding.HandlerMethod is { } handler)
                {
                    // Where the handling method sits, when its source can be mapped.
                    if (BevToolsSourceLocator.Of(handler, templateUrl) is { } location)
                    {
                        WriteSources(w, "handlerSource", [location]);
                    }
                }
                w.WriteString("kind", binding.Kind.ToString());
                if (binding.ChildInstanceId is { } childId)
                {
                    w.WriteNumber("childInstanceId", childId);
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();

            w.WriteStartArray("children");
            // Children are the live, non-BevTools records whose Parent is this same record object.
            // They are ordered by component id, where a null id sorts first, and only their
            // instance ids are written.
            foreach (var child in session.Components.All
                         .Where(c => !c.IsDisposed && !c.IsBevTools && ReferenceEquals(c.Parent, record))
                         .OrderBy(c => c.ComponentId))
            {
                w.WriteNumberValue(child.InstanceId);
            }
            w.WriteEndArray();

            w.WriteStartArray("errors");
            // Keeps the last 20 errors of this component in snapshot order and writes them in
            // reverse of that order.
            foreach (var error in session.Errors.Snapshot()
                         .Where(e => e.ComponentInstanceId == record.InstanceId)
                         .Reverse()
                         .Take(20))
            {
                w.WriteStartObject();
                w.WriteNumber("id", error.Id);
                w.WriteString("type", BevToolsErrorCenter.ShortTypeName(error.ExceptionType));
                w.WriteString("message", error.Message);
                w.WriteNumber("count", error.Count);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    /// <summary>One node the client asked to expand, so expanding never re-walks the tree it already has.</summary>
    static string Expand(BevToolsSession session, JsonElement args)
    {
        // Uses the same lookup and the same refusal as Inspect.
        if (Long(args, "instanceId") is not { } id || session.Components.Get(id) is not { IsBevTools: false } record)
        {
            return Error("No such component.");
        }

        // Section and name default to empty strings. The member reader reports found as false for
        // anything it does not know, which becomes "No such member.".
        var section = (String(args, "section") ?? "");
        var name = String(args, "name") ?? "";

        var (value, member, found) = BevToolsComponentMembers.Read(record, section, name);
        if (!found)
        {
            return Error("No such member.");
        }

        // The member is described again at the top level only to learn whether it expands. A null
        // or non-expandable node answers with an empty children array rather than an error.
        var node = session.Inspector.Describe(name, value, "", member);
        if (node is null || !node.IsExpandable)
        {
            return Write(w => WriteNodes(w, "children", []));
        }

        // The client's path, or an empty string, tells the inspector which nested value under this
        // member to list.
        var children = session.Inspector.Children(value, String(args, "path") ?? "");
        return Write(w => WriteNodes(w, "children", children));
    }

    /// <summary>The small, bounded set of things a client is allowed to ask the application to do.</summary>
    static string Command(BevToolsSession session, JsonElement args)
    {
        // A missing or non-string name reaches the default branch. Concatenating null gives an
        // empty string, so the error reads "Unknown command ''.".
        switch (String(args, "name"))
        {
            case "clear":
                session.ClearAll();
                return Done("Captured event histories cleared");
            case "pause":
                session.PauseCapture();
                return Done("Capture paused");
            case "resume":
                session.ResumeCapture();
                return Done("Capture resumed");
            case "mark":
                // A positive marker id counts as added. Any other result reports that capture is
                // paused.
                return Done(session.AddMarker(String(args, "argument") ?? "") > 0 ? "Marker added" : "Capture is paused: no marker added");
            case "baseline":
                session.Components.MarkBaseline();
                // Besides marking the baseline, this switches the profiler view to show activity
                // since the baseline.
                session.Ui.Profiler.SinceBaseline = true;
                return Done("Profiler baseline reset");
            case "restore":
                // NumberStyles.None accepts only plain digits, so "-1", " 5" and "1,000" all fail,
                // and so does a missing argument.
                if (!long.TryParse(String(args, "argument"), NumberStyles.None, CultureInfo.InvariantCulture, out var storageId))
                {
                    return Error("Unknown command '" + String(args, "name") + "'.");
                }
                // The restore is not awaited. If it has already completed successfully, its result
                // string is the message; otherwise the reply says "Restore started" and the task
                // carries on without the reply.
                var restored = session.State.RestoreAsync(storageId);
                return Done(restored.IsCompletedSuccessfully ? restored.Result : "Restore started");
            case "dismiss":
                if (String(args, "argument") is not { } code)
                {
                    return Error("Unknown command '" + String(args, "name") + "'.");
                }
                session.Diagnostics.Dismiss(code);
                return Done("Finding dismissed");
            case "evaluate":
                session.Diagnostics.Evaluate(true);
                return Done("Diagnostics evaluated");
            case "collect":
                // A full garbage collection stalls an application serving real work, so unless the
                // session allows it, it is refused here, the one place every transport goes through.
                if (!session.AllowsForcedCollection)
                {
                    return Error("A full garbage collection is not allowed outside Development in a process that serves many users.");
                }
                // Each surviving record counts itself plus its descendants. For example, entries
                // with (Count 1, DescendantCount 2) and (1, 0) give "4 disposed component(s)
                // survived the collection".
                var disposedLeft = session.Leaks.CollectAndCheck();
                session.Diagnostics.Evaluate(true);
                return Done(disposedLeft.Length is 0
                    ? "No disposed component survived the collection"
                    : disposedLeft.Sum(r => r.Count + r.DescendantCount) + " disposed component(s) survived the collection");
            default:
                return Error("Unknown command '" + String(args, "name") + "'.");
        }

        // Every successful command touches the UI and then answers with its message and the
        // session version as it stands after the change.
        string Done(string message)
        {
            session.Ui.Touch();
            return Write(w =>
            {
                w.WriteString("done", message);
                w.WriteNumber("version", session.Version);
            });
        }
    }

    /// <summary>
    /// The cost of one batch: the components that rendered in it, folded by component, and a
    /// timeline of their renders, built from the captured render record.
    /// </summary>
    static string Batch(BevToolsSession session, JsonElement args)
    {
        // batchId must be an integer JSON number; anything else gets the usage error.
        if (Long(args, "batchId") is not { } batchId)
        {
            return Error("batch takes { batchId }.");
        }

        // Closes any open batch before both builds read the components, as Snapshot does. The tree
        // and the timeline each get the row cap and report their own omitted count.
        session.RenderTracker.CloseBatch();
        var tree = BevToolsBatchCostTree.Build(session.Components.All, batchId, MaxBatchRows);
        var timeline = BevToolsBatchTimeline.Build(session.Components.All, batchId, MaxBatchRows);

        return Write(w =>
        {
            w.WriteNumber("batchId", batchId);
            w.WriteNumber("totalMs", Math.Round(tree.TotalMs, 3));
            w.WriteNumber("omitted", tree.Omitted);
            w.WriteStartArray("rows");
            foreach (var row in tree.Rows)
            {
                w.WriteStartObject();
                w.WriteNumber("instanceId", row.InstanceId);
                w.WriteString("name", row.Name);
                w.WriteNumber("instances", row.Instances);
                w.WriteNumber("depth", row.Depth);
                w.WriteNumber("renders", row.Renders);
                w.WriteNumber("selfMs", Math.Round(row.SelfMs, 3));
                w.WriteNumber("totalMs", Math.Round(row.TotalMs, 3));
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartObject("timeline");
            w.WriteNumber("spanMs", Math.Round(timeline.SpanMs, 3));
            w.WriteNumber("depth", timeline.Depth);
            w.WriteNumber("omitted", timeline.Omitted);
            w.WriteStartArray("bars");
            foreach (var bar in timeline.Bars)
            {
                w.WriteStartObject();
                w.WriteNumber("instanceId", bar.InstanceId);
                w.WriteString("name", bar.Name);
                w.WriteNumber("depth", bar.Depth);
                w.WriteNumber("startMs", Math.Round(bar.StartMs, 3));
                w.WriteNumber("durationMs", Math.Round(bar.DurationMs, 3));
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        });
    }

    /// <summary>
    /// The session in a file format: <c>"json"</c> or <c>"markdown"</c>, wrapped with its file name and
    /// content type so a client saving it to disk needs no knowledge of either.
    ///
    /// The <c>"trace"</c> format is a Chrome Trace Event file over the captured history as it stands:
    /// pass <c>since</c> (the <c>generatedAt</c> of an earlier export) to narrow it to what happened after.
    /// </summary>
    static string Export(BevToolsSession session, JsonElement args)
    {
        // An absent format, and any format other than markdown or trace, falls to the JSON export.
        var format = String(args, "format") ?? "json";
        // The stamp is UTC with invariant digits, so file names sort by time and do not depend on
        // the server's zone or culture.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

        var (fileName, contentType, content) = format switch
        {
            "markdown" => ($"bit-bevtools-report-{session.Id}-{stamp}.md", "text/markdown", BevToolsSessionExporter.ToMarkdownReport(session, 40)),
            "trace" => ($"bit-bevtools-trace-{session.Id}-{stamp}.json", "application/json", BevToolsTraceExporter.ToChromeTrace(session, new() { Since = DateTimeOffset.TryParse(String(args, "since"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var since) ? since : null })),
            _ => ($"bit-bevtools-session-{session.Id}-{stamp}.json", "application/json", BevToolsSessionExporter.ToJson(session)),
        };

        return Write(w =>
        {
            w.WriteString("fileName", fileName);
            w.WriteString("contentType", contentType);
            // The content is written as a JSON string, so even the JSON export arrives escaped
            // inside it, unlike Snapshot, which nests the export as raw JSON.
            w.WriteString("content", content);
        });
    }

    /// <summary>
    /// The nearest DOM element a component renders into, with its path from that element's root: the
    /// same shape <c>resolve</c> takes, so DOM-side tooling can map an element back to its component.
    /// </summary>
    static string Locate(BevToolsSession session, JsonElement args)
    {
        if (Long(args, "instanceId") is not { } id || session.Components.Get(id) is not { IsBevTools: false } record)
        {
            return Error("No such component.");
        }

        // When no location is found, the map's note becomes the error text.
        if (BevToolsDomMap.Locate(session, record, out var note) is not { } location)
        {
            return Error(note);
        }

        return Write(w => WriteLocation(w, location));
    }

    /// <summary>One owner location, in the shape <c>locate</c> answers with.</summary>
    internal static void WriteLocation(Utf8JsonWriter w, BevToolsDomLocation location)
    {
        w.WriteNumber("instanceId", location.InstanceId);
        w.WriteString("name", location.Name);
        w.WriteBoolean("anchored", location.Anchored);
        w.WriteString("rootSignature", location.RootSignature);
        w.WriteNumber("rootOrdinal", location.RootOrdinal);
        w.WriteNumber("rootCount", location.RootCount);
        w.WriteBoolean("rootAmbiguous", location.RootAmbiguous);
        w.WriteStartArray("path");
        foreach (var step in location.Path)
        {
            w.WriteStartObject();
            w.WriteNumber("index", step.Index);
            w.WriteString("kind", step.Kind);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// The component that owns the DOM element at a child-index path, walked against this session's
    /// own candidate roots so a client never needs to know how many components the page currently holds.
    /// </summary>
    static string Resolve(BevToolsSession session, JsonElement args)
    {
        // The path must be an array. Its length is checked before any step is parsed, so an
        // oversized request costs nothing more.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("path", out var path) || path.ValueKind != JsonValueKind.Array)
        {
            return Error("A path is required.");
        }
        if (path.GetArrayLength() > 4096)
        {
            return Error("The path is too long.");
        }

        var steps = new List<BevToolsDomStep>();
        foreach (var step in path.EnumerateArray())
        {
            // Every step must be an object with an integer index from 0 to int.MaxValue and a
            // string kind. The first bad step rejects the whole path: {"index":-1} and
            // {"index":1.5} both give "Malformed path.".
            if (step.ValueKind != JsonValueKind.Object
                || Long(step, "index") is not { } index
                || index is < 0 or > int.MaxValue
                || String(step, "kind") is not { } kind)
            {
                return Error("Malformed path.");
            }
            steps.Add(new BevToolsDomStep((int)index, kind));
        }

        // Comparing to true makes an absent flag and false behave the same.
        var anchored = Bool(args, "anchored") == true;
        var includeHidden = Bool(args, "includeHidden") == true;
        // ordinal defaults to 0 and sameCount to 1. Both are clamped to 0..10000 before the int
        // cast, so the cast cannot overflow: a sameCount of 50000 becomes 10000, and -3 becomes 0.
        var ordinal = (int)Math.Clamp(Long(args, "ordinal") ?? 0, 0, 10_000);
        var sameCount = (int)Math.Clamp(Long(args, "sameCount") ?? 1, 0, 10_000);

        // The signature may be null when the client sent none. A failed resolve answers with the
        // map's note.
        if (BevToolsDomMap.Resolve(session, steps, anchored, String(args, "signature"), ordinal, sameCount, includeHidden, out var note) is not { } owner)
        {
            return Error(note);
        }

        return Write(w =>
        {
            w.WriteNumber("instanceId", owner.Record.InstanceId);
            w.WriteString("name", owner.Record.DisplayName);
            w.WriteNumber("depth", owner.Depth);
            w.WriteString("renderedBy", owner.RenderedBy);
            w.WriteString("element", owner.Element);
            w.WriteBoolean("inMarkup", owner.InMarkup);
            w.WriteBoolean("ambiguous", owner.Ambiguous);
        });
    }

    /// <summary>Mapped source locations, in the order given.</summary>
    static void WriteSources(Utf8JsonWriter w, string name, IReadOnlyList<BevToolsSourceLocation> sources)
    {
        w.WriteStartArray(name);
        foreach (var source in sources)
        {
            w.WriteStartObject();
            w.WriteString("path", source.Path);
            w.WriteString("file", source.FileName);
            w.WriteNumber("line", source.Line);
            w.WriteNumber("column", source.Column);
            w.WriteString("url", source.Url);
            // mayHaveMoved is written only when true, so its absence means false.
            if (source.MayHaveMoved)
            {
                w.WriteBoolean("mayHaveMoved", true);
            }
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>An optional boolean argument, absent (rather than false) when it was not given.</summary>
    static bool? Bool(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// Writes each inspected node as an object. count is present only when the node knows one.
    /// </summary>
    static void WriteNodes(Utf8JsonWriter w, string name, IEnumerable<BevToolsInspectedNode> nodes)
    {
        w.WriteStartArray(name);
        foreach (var node in nodes)
        {
            w.WriteStartObject();
            w.WriteString("name", node.Name);
            w.WriteString("type", node.TypeName);
            w.WriteString("display", node.Display);
            w.WriteString("kind", node.Kind.ToString());
            w.WriteString("path", node.Path);
            w.WriteBoolean("expandable", node.IsExpandable);
            if (node.Count is { } n)
            {
                w.WriteNumber("count", n);
            }
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// A null list writes nothing, and an empty list writes an empty array.
    /// </summary>
    static void WriteStrings(Utf8JsonWriter w, string name, IReadOnlyList<string>? values)
    {
        if (values is null)
        {
            return;
        }
        w.WriteStartArray(name);
        foreach (var value in values)
        {
            w.WriteStringValue(value);
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// A null time omits the property. A present one is written in the writer's ISO 8601 form.
    /// </summary>
    static void WriteTime(Utf8JsonWriter w, string name, DateTimeOffset? value)
    {
        if (value is { } v)
        {
            w.WriteString(name, v);
        }
    }

    /// <summary>
    /// Only integer JSON numbers within long range are accepted. A fraction, an out-of-range number
    /// or a numeric string such as "5" gives null.
    /// </summary>
    static long? Long(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n)
            ? n
            : null;

    /// <summary>
    /// A JSON null, a number or a missing property gives null, never a converted string.
    /// </summary>
    static string? String(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Every error answer is an object with a single error field.
    /// </summary>
    static string Error(string message) => Write(w => w.WriteString("error", message));

    /// <summary>
    /// Wraps whatever the body writes in one top-level object. Disposing the writer flushes it
    /// before the stream is read.
    /// </summary>
    static string Write(Action<Utf8JsonWriter> body)
    {
        var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, Compact))
        {
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }
        // GetBuffer avoids a copy, but the buffer can be longer than the data, so the text is cut
        // at the stream's length.
        return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }
}
