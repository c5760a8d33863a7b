/*
 * Renders the Belemetry tab inside the BevTools panel, using the injected diagnostics service as
 * its only data source. The event and exception-group lists are loaded when parameters are set,
 * and each render builds the tab from them: a stat row with a capture button, an optional capture
 * preview, the exception-group table, a timeline capped at 200 rows and a bundle importer.
 * Selecting a group narrows the timeline to one trace, and component links hand a live instance to
 * the BevTools host through the same lookup the component-context provider uses. Message text goes
 * through the session's value-access setting before it is shown, and `_status` carries the
 * one-line result of the last action.
 */
using Bit.Belemetry;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools;

#nullable enable

/// <summary>
/// BevTools's Belemetry tab: the .NET side of a diagnostics timeline (what this app shipped and rendered), the
/// exceptions it recorded grouped by fingerprint, and the same bundle facility the app's own
/// support flow uses. Everything links back into BevTools rather than duplicating it: a failure jumps to the
/// component that was rendering, a group to its trace.
/// </summary>
public class BevToolsBelemetryPanel : BevToolsTab
{
    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes; a larger file is refused by `OpenReadStream`, which
    /// throws an `IOException` that the handler in `ImportAsync` turns into a status message.
    /// </summary>
    private const long MaxImportBytes = 32L * 1024 * 1024;

    [Inject] private IBelemetryDiagnostics Diagnostics { get; set; } = default!;

    private IReadOnlyList<BelemetryDiagnosticEvent> _events = [];
    private IReadOnlyList<BelemetryExceptionGroup> _groups = [];
    private BelemetryDiagnosticCapture? _capture;
    private BelemetrySupportBundleContents? _imported;
    private string? _selectedGroup;
    private string? _traceFilter;
    private string? _status;

    /// <summary>
    /// Events and groups are read once per parameter set and kept as snapshots, so later renders,
    /// such as after a click, use these lists until parameters are set again.
    /// </summary>
    protected override void OnParametersSet()
    {
        _events = Diagnostics.GetEvents();
        _groups = Diagnostics.GetExceptionGroups();
    }

    /// <summary>
    /// Filters to the selected trace if there is one, then reverses and takes 200, so the last
    /// entries of the list come first; with 500 events and no filter, events 500 down to 301 are
    /// shown.
    /// </summary>
    private IEnumerable<BelemetryDiagnosticEvent> Visible()
        => (_traceFilter is null ? _events : _events.Where(e => e.TraceId == _traceFilter)).Reverse().Take(200);

    private void SelectGroup(BelemetryExceptionGroup group)
    {
        // The fingerprint only drives the row highlight; the trace filter below is what changes
        // the timeline.
        _selectedGroup = group.Fingerprint;
        // Uses the last occurrence that has a trace id; if no occurrence has one, the filter
        // becomes null and the timeline shows every event again.
        _traceFilter = group.Occurrences.LastOrDefault(o => o.TraceId is not null)?.TraceId;
    }

    internal void ShowComponent(string componentType)
    {
        // Reuses the provider's lookup, so disposed instances and BevTools's own components are
        // skipped and the type name must match the full name exactly; the most recently rendered
        // instance wins, as in `DescribeAsync`.
        var record = BevToolsBelemetryComponentContext.Find(Session, componentType)
                         .OrderByDescending(r => r.LastRenderTicks)
                         .FirstOrDefault();
        if (record is null)
        {
            // The component may have been disposed since the event was recorded, so the link can
            // outlive its target.
            _status = $"{componentType} has no live instance any more.";
            return;
        }

        // A successful jump clears any earlier message before handing the instance id to the host.
        _status = null;
        Host.SelectComponent(record.InstanceId);
    }

    private async Task CaptureAsync()
    {
        // Guards the handler as well as the disabled button, since a capture holds message text
        // that must not be collected when values are hidden.
        if (ValuesHidden)
        {
            return;
        }

        // The result drives the preview section; nothing is exported until the preview confirms.
        _capture = await Diagnostics.CaptureAsync(new BelemetryDiagnosticCaptureOptions
        {
            Reason = "bevtools",
        });
        _status = null;
    }

    private void Exported(BelemetryDiagnosticCapture capture)
    {
        // Called by the preview's confirm callback; clearing `_capture` removes the preview from
        // the next render.
        _status = $"Bundle {capture.Id} exported.";
        _capture = null;
    }

    private async Task ImportAsync(InputFileChangeEventArgs e)
    {
        try
        {
            // `await using` disposes the browser stream whether reading succeeds or throws.
            await using var stream = e.File.OpenReadStream(MaxImportBytes);
            // An invalid bundle still lands here; its validity and errors are shown by the import
            // section rather than raised.
            _imported = await BelemetrySupportBundle.ReadAsync(stream);
            _status = null;
        }
        catch (IOException ex)
        {
            // Drops any earlier bundle so an old result is not shown next to the new error.
            _imported = null;
            _status = $"The file could not be read: {ex.Message}";
        }
    }

    private static string ShortName(string type)
    {
        // Example: "MyApp.Pages.Counter" gives "Counter"; a name with no dot is returned
        // unchanged.
        var dot = type.LastIndexOf('.');
        return dot < 0 ? type : type[(dot + 1)..];
    }

    /// <summary>Messages and bundle captures follow the host's value access level.</summary>
    private bool ValuesHidden => Session.ValueAccess == BevToolsValueAccess.None;

    /// <summary>
    /// Diagnostic text, also from an imported support bundle, is redacted before it is shown, or hidden when values
    /// are hidden.
    /// </summary>
    private string? Value(string? text)
        => text is null ? null : ValuesHidden ? "«hidden»" : BevToolsRedactor.RedactText(text);

    /// <summary>A navigation event's templated url: when values are hidden, the path stays and the query does not.</summary>
    private string Url(string url)
    {
        // Example with values hidden: "/orders/{id}?page=2" becomes "/orders/{id}?«hidden»"; a url
        // without '?' is returned as is.
        var query = url.IndexOf('?');
        return ValuesHidden && query >= 0 ? url[..query] + "?«hidden»" : url;
    }

    private string Describe(BelemetryDiagnosticEvent e)
    {
        // Exceptions take priority: the type is shown as is and only the message goes through
        // `Value`.
        if (e.Exception is { } ex)
        {
            return ex.Type + (ex.Message is null ? "" : $": {Value(ex.Message)}");
        }

        // A `url.template` attribute is used only when it is a string; otherwise the route is
        // preferred, and failing that the message, falling back to the event name when the message
        // is null.
        return e.Attributes.TryGetValue("url.template", out var template) && template is string text
            ? $"{e.Name} {Url(text)}"
            : e.Route is null
                ? Value(e.Message) ?? e.Name
                : $"{e.Name} {e.Route}";
    }

    /// <summary>
    /// Sequence numbers are fixed literals tied to their place in this method, which Blazor's
    /// diffing relies on; the numbers inside the loops repeat for every row by design.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With diagnostics off, only this hint and any status line are rendered.
        if (!Diagnostics.IsEnabled)
        {
            builder.AddMarkupContent(0, "<div class=\"bev-empty\">Belemetry diagnostics are off. Set <code>BelemetryOptions.Diagnostics.Enabled = true</code> in <code>AddBitBelemetryServices</code>.</div>");
        }
        else
        {
            // Four stat cells: events, exception groups, pending automatic captures and the
            // capture button.
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "bev-stat-grid");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "bev-stat");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "bev-stat-value");
            builder.AddContent(7, _events.Count);
            builder.CloseElement();
            builder.AddMarkupContent(8, "<div class=\"bev-stat-label\">timeline events (.NET side)</div>");
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "bev-stat");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "bev-stat-value");
            builder.AddContent(13, _groups.Count);
            builder.CloseElement();
            builder.AddMarkupContent(14, "<div class=\"bev-stat-label\">exception groups</div>");
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "bev-stat");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "bev-stat-value");
            builder.AddContent(19, Diagnostics.PendingCaptures.Count);
            builder.CloseElement();
            builder.AddMarkupContent(20, "<div class=\"bev-stat-label\">automatic captures to review</div>");
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "bev-stat");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "bev-stat-value");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "bev-btn");
            builder.AddAttribute(28, "id", "bev-belemetry-capture");
            // Blazor omits a boolean attribute set to false, so the button is disabled only when
            // values are hidden.
            builder.AddAttribute(29, "disabled", ValuesHidden);
            // Through an `EventCallback`, the tab re-renders after the capture task completes,
            // which shows the preview.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CaptureAsync));
            builder.AddContent(31, "Capture");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "bev-stat-label");
            if (ValuesHidden)
            {
                builder.AddContent(34, "value access is None: a support bundle holds messages, so it is not captured here (the app's own support flow is unaffected)");
            }
            else
            {
                builder.AddContent(35, "a support bundle of what happened so far");
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // The preview stays open until it reports either confirm, which goes to `Exported`, or
            // cancel, which clears `_capture`.
            if (_capture is not null)
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "bev-section");
                builder.AddMarkupContent(38, "<div class=\"bev-section-title\">Support bundle preview</div>");
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "bev-section-body");
                builder.OpenComponent<BelemetryCapturePreview>(41);
                builder.AddComponentParameter(42, "Capture", _capture);
                builder.AddComponentParameter(43, "OnConfirmed", EventCallback.Factory.Create<BelemetryDiagnosticCapture>(this, Exported));
                builder.AddComponentParameter(44, "OnCancelled", EventCallback.Factory.Create(this, () => { _capture = null; }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "bev-section");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "bev-section-title");
            builder.AddContent(49, "Exception groups ");
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "bev-muted");
            builder.AddAttribute(52, "style", "font-weight:normal");
            builder.AddContent(53, "grouped by Belemetry's fingerprint (v1): type, message template and application frames");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "bev-section-body");
            if (_groups.Count == 0)
            {
                builder.AddMarkupContent(56, "<div class=\"bev-empty\">No exception recorded.</div>");
            }
            else
            {
                builder.OpenElement(57, "table");
                builder.AddMarkupContent(58, "<thead><tr><th>Exception</th><th>Template</th><th class=\"bev-num\">Count</th><th>Releases</th><th>Last seen</th><th>Component</th></tr></thead>");
                builder.OpenElement(59, "tbody");
                foreach (var group in _groups)
                {
                    // The component link comes from the last occurrence that names a component
                    // type.
                    var component = group.Occurrences.LastOrDefault(o => o.ComponentType is not null)?.ComponentType;
                    builder.OpenElement(60, "tr");
                    builder.AddAttribute(61, "class", _selectedGroup == group.Fingerprint ? "bev-selected" : "");
                    // Clicking a row selects its group and narrows the timeline to that group's
                    // trace.
                    builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SelectGroup(group); }));

                    builder.OpenElement(63, "td");
                    builder.AddAttribute(64, "class", "bev-mono");
                    builder.AddContent(65, group.ExceptionType);
                    if (group.Classification is not null)
                    {
                        builder.OpenElement(66, "span");
                        builder.AddAttribute(67, "class", "bev-chip");
                        builder.AddContent(68, group.Classification);
                        builder.CloseElement();
                    }

                    builder.CloseElement();

                    builder.OpenElement(69, "td");
                    // The template is message text, so it follows the same redaction or hiding as
                    // other values.
                    builder.AddContent(70, Value(group.MessageTemplate));
                    builder.CloseElement();

                    builder.OpenElement(71, "td");
                    builder.AddAttribute(72, "class", "bev-num");
                    builder.AddContent(73, group.Count);
                    builder.CloseElement();

                    builder.OpenElement(74, "td");
                    builder.AddContent(75, string.Join(", ", group.Releases));
                    builder.CloseElement();

                    builder.OpenElement(76, "td");
                    // `LastSeen` is shown as a relative age rather than a timestamp.
                    builder.AddContent(77, BevToolsFmt.Ago(group.LastSeen));
                    builder.CloseElement();

                    builder.OpenElement(78, "td");
                    if (component is not null)
                    {
                        builder.OpenElement(79, "button");
                        builder.AddAttribute(80, "type", "button");
                        builder.AddAttribute(81, "class", "bev-link bev-belemetry-show-component");
                        // Stops the click from reaching the row, so opening a component does not
                        // also select the group and change the trace filter.
                        builder.AddEventStopPropagationAttribute(82, "onclick", true);
                        builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowComponent(component); }));
                        builder.AddContent(84, $"{ShortName(component)} ↗");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "bev-section");
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "bev-section-title");
            builder.AddContent(89, "Timeline");
            // While a trace filter is set, the title shows the first eight characters of the trace
            // id and a "show all" link that clears it.
            if (_traceFilter is not null)
            {
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "class", "bev-muted");
                builder.AddAttribute(92, "style", "font-weight:normal");
                builder.AddContent(93, $" · trace {_traceFilter.Substring(0, 8)}… ");
                builder.OpenElement(94, "button");
                builder.AddAttribute(95, "type", "button");
                builder.AddAttribute(96, "class", "bev-link");
                builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _traceFilter = null; }));
                builder.AddContent(98, "show all");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "bev-section-body");
            // Rows come from `Visible`, so the filter and the 200-row cap apply here.
            foreach (var evt in Visible())
            {
                builder.OpenElement(101, "div");
                // Failure events get the error class on top of the normal row class.
                builder.AddAttribute(102, "class", "bev-ev-row " + (evt.IsFailure ? "bev-err" : ""));

                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "class", "bev-time");
                // Event times are stored as Unix nanoseconds and converted before formatting.
                builder.AddContent(105, BevToolsFmt.Time(BelemetryTime.ToDateTime(evt.TimeUnixNano)));
                builder.CloseElement();

                builder.OpenElement(106, "span");
                builder.AddAttribute(107, "class", "bev-chip");
                builder.AddContent(108, evt.Category);
                builder.CloseElement();

                builder.OpenElement(109, "span");
                builder.AddAttribute(110, "class", "bev-ev-title");
                builder.AddContent(111, Describe(evt));
                builder.CloseElement();

                // The same component jump as in the group table; here no row click has to be
                // blocked.
                if (evt.ComponentType is { } componentType)
                {
                    builder.OpenElement(112, "button");
                    builder.AddAttribute(113, "type", "button");
                    builder.AddAttribute(114, "class", "bev-link");
                    builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowComponent(componentType); }));
                    builder.AddContent(116, $"{ShortName(componentType)} ↗");
                    builder.CloseElement();
                }

                // The per-event trace link is hidden while a filter is active, since every visible
                // row is already in that trace.
                if (evt.TraceId is { } trace && _traceFilter is null)
                {
                    builder.OpenElement(117, "button");
                    builder.AddAttribute(118, "type", "button");
                    builder.AddAttribute(119, "class", "bev-link");
                    builder.AddAttribute(120, "title", "The events of this trace");
                    builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _traceFilter = trace; }));
                    builder.AddContent(122, "trace");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "bev-section");
            builder.AddMarkupContent(125, "<div class=\"bev-section-title\">Import a support bundle</div>");
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "bev-section-body");
            // `accept` only limits what the browser's file picker offers; `ImportAsync` reads
            // whatever file is chosen.
            builder.OpenComponent<InputFile>(128);
            builder.AddComponentParameter(129, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportAsync));
            builder.AddComponentParameter(130, "accept", ".zip");
            builder.CloseComponent();
            if (_imported is { } bundle)
            {
                builder.OpenElement(131, "p");
                // An invalid bundle is still summarised, styled as an error, with its errors
                // listed below.
                builder.AddAttribute(132, "class", bundle.IsValid ? "" : "bev-err");
                builder.AddContent(133, $"{(bundle.IsValid ? "Valid" : "Invalid")} bundle {bundle.CaptureId} (schema {bundle.SchemaVersion}, {bundle.Generator}), {bundle.Events.Count} event(s)");
                builder.CloseElement();
                foreach (var error in bundle.Errors)
                {
                    builder.OpenElement(134, "p");
                    builder.AddAttribute(135, "class", "bev-err");
                    builder.AddContent(136, error);
                    builder.CloseElement();
                }

                if (bundle.ReportMarkdown is { } report)
                {
                    // The report is shown as preformatted text; `AddContent` encodes it, so its
                    // markdown is not rendered.
                    builder.OpenElement(137, "pre");
                    builder.AddAttribute(138, "class", "bev-mono");
                    builder.AddContent(139, report);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // The status line sits outside the enabled check, so it shows in both branches.
        if (_status is not null)
        {
            builder.OpenElement(140, "p");
            builder.AddAttribute(141, "class", "bev-muted");
            builder.AddAttribute(142, "role", "status");
            builder.AddContent(143, _status);
            builder.CloseElement();
        }
    }
}
