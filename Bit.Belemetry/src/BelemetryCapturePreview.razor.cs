/*
 * Renders a diagnostic capture for review as a hand-built Blazor render tree. Each user action
 * writes straight back into the bound capture: section ticks call IncludeSection or
 * ExcludeSection, Remove buttons call ExcludeEvent, and the description is applied on blur and
 * again on confirm. Each render then re-reads the capture, so the checkboxes, event list and
 * Markdown preview always show its current contents. Confirming runs a fixed sequence: apply the
 * description, call Confirm, optionally download through the injected diagnostics service, then
 * raise OnConfirmed. Component state (_bound, _description, _status, _busy) is reset only when a
 * different capture instance arrives.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Belemetry;

/// <summary>A preview of what a diagnostic capture contains, and the explicit - per-section - control over it.</summary>
/// <remarks>
/// Nothing leaves the device until the person confirms here: <see cref="OnConfirmed" /> is where the request to
/// send the report belongs (a button somewhere else on the page that fires the moment the capture gets attached is
/// not consent). The unticked sections are excluded from the report, not just hidden, so the download contains
/// exactly what is shown.
/// </remarks>
#pragma warning disable MA0048
public class BelemetryCapturePreview : ComponentBase
#pragma warning restore MA0048
{
    /// <summary>Lets the person explain what they saw.</summary>
    [Parameter] public bool AllowDescription { get; set; } = true;

    /// <summary>Whether confirming also saves the report as a file.</summary>
    [Parameter] public bool Download { get; set; } = true;

    /// <summary>The most recent events to list; zero or less lists them all. The report itself is unaffected.</summary>
    [Parameter] public int MaxEventsShown { get; set; }

    /// <summary>
    /// Raised after the report is confirmed and - when <see cref="Download" /> is on - saved: the place to send it.
    /// Anything that should happen only when the report actually left belongs here rather than in the click handler.
    /// </summary>
    [Parameter] public EventCallback<BelemetryDiagnosticCapture> OnConfirmed { get; set; }

    /// <summary>
    /// Raised by CancelAsync, which both the Cancel button and the Close button of the failure view
    /// call.
    /// </summary>
    [Parameter] public EventCallback OnCancelled { get; set; }

    /// <summary>
    /// Only controls whether the events table is rendered; the events stay in the capture either
    /// way.
    /// </summary>
    [Parameter] public bool ShowEvents { get; set; } = true;

    /// <summary>
    /// Rendered as the text content of the confirm button, so it is not treated as markup.
    /// </summary>
    [Parameter] public string ConfirmText { get; set; } = "Confirm and download";

    /// <summary>The capture to review. Switching captures resets the in-progress selection.</summary>
    [Parameter, EditorRequired] public BelemetryDiagnosticCapture? Capture { get; set; }

    /// <summary>
    /// Used only in ConfirmAsync, to save the report when Download is on.
    /// </summary>
    [Inject] private IBelemetryDiagnostics Diagnostics { get; set; } = default!;

    /// <summary>
    /// Guid format "N" is 32 hex digits; keeping the first 8 gives ids like
    /// bit-belemetry-preview-1a2b3c4d. The id is generated once per instance and ties the section's
    /// aria-labelledby to whichever h2 is rendered.
    /// </summary>
    private readonly string _titleId = $"bit-belemetry-preview-{Guid.NewGuid().ToString("N")[..8]}";
    /// <summary>
    /// Working text for the textarea, updated on every keystroke; it reaches the capture only
    /// through ApplyDescription.
    /// </summary>
    private string? _description;
    /// <summary>
    /// Message shown in the live status paragraph after a confirm attempt; cleared when a new
    /// capture is bound.
    /// </summary>
    private string? _status;
    /// <summary>
    /// True while ConfirmAsync runs; it disables both action buttons so a second click cannot start
    /// another confirm.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The capture instance the current description and status belong to.
    /// </summary>
    private BelemetryDiagnosticCapture? _bound;

    /// <summary>
    /// Parameters are set again on every parent render. Comparing by reference keeps the user's
    /// unsaved description while the same capture is passed back in.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Keyed on the instance: a new capture is a new report, and the description editor should not stay filled
        // with the previous one's.
        if (ReferenceEquals(_bound, Capture))
        {
            return;
        }

        _bound = Capture;
        // A failed capture renders no editor, so no description is carried over for it.
        _description = Capture!.Succeeded ? Capture.Description : null;
        _status = null;
    }

    /// <summary>
    /// These sections render with a disabled, unticked checkbox. Other excluded sections stay
    /// enabled so the user can tick them back in.
    /// </summary>
    private static bool IsUnavailable(BelemetryBundleSection section)
    {
        return section.Status == "unavailable" || (section.Status == "excluded" && section.Note == "not requested");
    }

    /// <summary>
    /// Maps a single flag to its label. A combined or unnamed value falls back to the enum's text;
    /// for example, Release | Exceptions gives "Release, Exceptions".
    /// </summary>
    private static string SectionName(BelemetryBundleSections section)
    {
        return section switch
        {
            BelemetryBundleSections.Release => "App version and environment",
            BelemetryBundleSections.Exceptions => "Errors",
            BelemetryBundleSections.Timeline => "App activity",
            BelemetryBundleSections.Browser => "Browser activity",
            BelemetryBundleSections.Components => "Components involved",
            BelemetryBundleSections.Snapshots => "App state snapshots",
            BelemetryBundleSections.Description => "Your description",
            _ => section.ToString(),
        };
    }

    /// <summary>
    /// Any kind other than Observed or Inferred is labelled as the user's own statement.
    /// </summary>
    private static string KindName(BelemetryIssueFindingKind kind)
    {
        return kind switch
        {
            BelemetryIssueFindingKind.Observed => "Observed",
            BelemetryIssueFindingKind.Inferred => "Inferred",
            _ => "You said",
        };
    }

    /// <summary>
    /// Builds the "What" cell from the first available source, in this order: exception,
    /// url.template attribute, route, component type, then message or name. For example, an
    /// exception of type X with message "boom" gives "X: boom", and one with no message gives just
    /// "X".
    /// </summary>
    private static string Describe(BelemetryDiagnosticCapture capture, BelemetryDiagnosticEvent e)
    {
        string text;

        if (e.Exception is { } exception)
        {
            text = exception.Type + (exception.Message == null ? string.Empty : ": " + exception.Message);
        }
        else if (capture.Attribute(e, "url.template") is { } template)
        {
            text = e.Name + " " + template;
        }
        else if (e.Route != null)
        {
            text = e.Name + " " + e.Route;
        }
        else if (e.ComponentType != null)
        {
            text = e.Name + " " + e.ComponentType;
        }
        else
        {
            text = e.Message ?? e.Name;
        }

        // Caps the cell text; a 500-character message shows its first 300 characters followed by
        // "…".
        return text.Length <= 300 ? text : text[..300] + "…";
    }

    /// <summary>
    /// Mutates the capture directly. The next render reads IncludedSections again, so the checkbox
    /// reflects what the capture actually holds.
    /// </summary>
    private void Toggle(BelemetryBundleSections section, bool include)
    {
        if (include)
        {
            Capture!.IncludeSection(section);
        }
        else
        {
            Capture!.ExcludeSection(section);
        }
    }

    /// <summary>
    /// Removes the event from the capture itself, so it disappears from the table, the counts and
    /// the Markdown preview on the next render.
    /// </summary>
    private void Exclude(BelemetryDiagnosticEvent e)
    {
        Capture!.ExcludeEvent(e);
    }

    /// <summary>
    /// Called on textarea blur and at the start of ConfirmAsync, so text typed without ever leaving
    /// the field is still applied.
    /// </summary>
    private void ApplyDescription()
    {
        Capture!.SetDescription(_description);
    }

    /// <summary>
    /// If the download reports failure, the method sets a status and returns before OnConfirmed is
    /// raised. Any exception other than cancellation becomes a status naming the exception type,
    /// while cancellation propagates. The finally block re-enables the buttons in every case.
    /// </summary>
    private async Task ConfirmAsync()
    {
        _busy = true;

        try
        {
            ApplyDescription();
            // Runs before the download and before OnConfirmed, so both receive the capture after
            // Confirm.
            Capture!.Confirm();

            if (Download)
            {
                if (!await Diagnostics.DownloadAsync(Capture))
                {
                    _status = "The report could not be saved here.";
                    return;
                }

                _status = "The report was saved.";
            }

            // Reached only when Download is off or the save succeeded.
            await OnConfirmed.InvokeAsync(Capture);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _status = $"The report could not be exported: {exception.GetType().Name}";
        }
        finally
        {
            _busy = false;
        }
    }

    private Task CancelAsync()
    {
        return OnCancelled.InvokeAsync();
    }

    /// <summary>
    /// Sequence numbers are fixed literals per source position, which Blazor uses to diff renders.
    /// Loop bodies reuse the same numbers on every iteration, and the failure and success branches
    /// use separate number ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Capture is EditorRequired, and the code dereferences it without a null check.
        var capture = Capture!;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "bit-belemetry-preview");
        builder.AddAttribute(2, "aria-labelledby", _titleId);

        // A failed capture gets only a title, its error as an alert, and a Close button that
        // raises OnCancelled.
        if (!capture.Succeeded)
        {
            builder.OpenElement(3, "h2");
            builder.AddAttribute(4, "id", _titleId);
            builder.AddAttribute(5, "class", "bit-belemetry-preview-title");
            builder.AddContent(6, "The report could not be prepared");
            builder.CloseElement();

            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "bit-belemetry-preview-error");
            builder.AddAttribute(10, "role", "alert");
            builder.AddContent(11, capture.Error);
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "bit-belemetry-preview-actions");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "bit-belemetry-preview-cancel");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
            builder.AddContent(19, "Close");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(20, "h2");
            builder.AddAttribute(21, "id", _titleId);
            builder.AddAttribute(22, "class", "bit-belemetry-preview-title");
            builder.AddContent(23, capture.Report.Title);
            builder.CloseElement();

            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "bit-belemetry-preview-summary");
            builder.AddContent(27, capture.Report.Summary);
            builder.CloseElement();

            // AddMarkupContent inserts raw HTML, which here is only a constant string.
            builder.AddMarkupContent(29, "<p class=\"bit-belemetry-preview-notice\">Nothing is sent until you confirm. "
                + "The report holds technical details of what the app did - not what you typed or saw - and you can "
                + "remove anything below.</p>");

            builder.OpenElement(30, "fieldset");
            builder.AddAttribute(31, "class", "bit-belemetry-preview-sections");
            builder.AddMarkupContent(32, "<legend>What the report includes</legend>");

            foreach (var section in capture.Sections)
            {
                // Copied into a local so the onchange lambda captures this iteration's section
                // rather than the loop variable.
                var name = section.Section;

                builder.OpenElement(33, "label");
                builder.AddAttribute(34, "class", "bit-belemetry-preview-section");
                builder.OpenElement(35, "input");
                builder.AddAttribute(36, "type", "checkbox");
                // Shown ticked only when the section is selectable and its flag is set in the
                // capture's IncludedSections.
                builder.AddAttribute(37, "checked", !IsUnavailable(section) && capture.IncludedSections.HasFlag(name));
                builder.AddAttribute(38, "disabled", IsUnavailable(section));
                // A checkbox change carries a bool value; any value other than true is treated as
                // unticked.
                builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(name, e.Value is true)));
                builder.CloseElement();
                builder.AddContent(40, " ");
                builder.AddContent(41, SectionName(name));
                builder.AddContent(42, ": ");
                builder.AddContent(43, section.Items.ToString(CultureInfo.InvariantCulture));
                builder.AddContent(44, " item(s)");

                if (section.Note != null)
                {
                    builder.OpenElement(45, "span");
                    builder.AddAttribute(46, "class", "bit-belemetry-preview-note");
                    builder.AddContent(47, " - ");
                    builder.AddContent(48, section.Note);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();

            if (AllowDescription)
            {
                builder.OpenElement(49, "label");
                builder.AddAttribute(50, "class", "bit-belemetry-preview-description");
                builder.AddContent(51, "What happened? (optional) ");
                builder.OpenElement(52, "textarea");
                // This limit applies only to input typed in the browser; SetDescription receives
                // whatever _description holds.
                builder.AddAttribute(53, "maxlength", "4000");
                builder.AddAttribute(54, "rows", "3");
                // Pushes the text to the capture when focus leaves the field, while oninput only
                // updates the local copy.
                builder.AddAttribute(55, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, ApplyDescription));
                builder.AddAttribute(56, "value", BindConverter.FormatValue(_description));
                builder.AddAttribute(57, "oninput", EventCallback.Factory.CreateBinder(this, value => _description = value, _description));
                // Tells the renderer that the browser updates the value attribute itself, so
                // re-renders during typing do not overwrite the textarea.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(58, "details");
            builder.AddAttribute(59, "class", "bit-belemetry-preview-findings");
            // A valueless open attribute renders the findings list expanded by default.
            builder.AddAttribute(60, "open");
            builder.OpenElement(61, "summary");
            builder.AddContent(62, "Findings (");
            builder.AddContent(63, capture.Report.Findings.Count);
            builder.AddContent(64, ")");
            builder.CloseElement();
            builder.OpenElement(66, "ul");

            foreach (var finding in capture.Report.Findings)
            {
                builder.OpenElement(67, "li");
                builder.OpenElement(68, "strong");
                builder.AddContent(69, KindName(finding.Kind));
                builder.AddContent(70, ":");
                builder.CloseElement();
                builder.AddContent(71, " ");
                builder.AddContent(72, finding.Text);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            if (ShowEvents)
            {
                // The table, the count and the hidden-events note all read this same list, so they
                // agree within one render.
                var events = capture.Events;

                builder.OpenElement(73, "details");
                builder.AddAttribute(74, "class", "bit-belemetry-preview-events");
                builder.OpenElement(75, "summary");
                builder.AddContent(76, "Events (");
                builder.AddContent(77, events.Count);
                builder.AddContent(78, ")");
                builder.CloseElement();
                builder.OpenElement(80, "table");
                builder.AddMarkupContent(81, "<thead><tr><th scope=\"col\">Time (UTC)</th><th scope=\"col\">Kind</th>"
                    + "<th scope=\"col\">What</th><th scope=\"col\"><span class=\"bit-belemetry-preview-sr\">Remove</span></th></tr></thead>");
                builder.OpenElement(82, "tbody");

                // With MaxEventsShown 50 and 80 events, only the last 50 are listed; a value of
                // zero or less lists every event.
                foreach (var e in MaxEventsShown <= 0 ? events : events.TakeLast(MaxEventsShown))
                {
                    builder.OpenElement(83, "tr");
                    // A null attribute value is left out, so only failed events get the failure
                    // class.
                    builder.AddAttribute(84, "class", e.IsFailure ? "bit-belemetry-preview-failure" : null);
                    builder.OpenElement(85, "td");
                    // The timestamp is converted from Unix nanoseconds and shown at millisecond
                    // precision, matching the "Time (UTC)" column header.
                    builder.AddContent(86, BelemetryTime.ToDateTime(e.TimeUnixNano).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
                    builder.CloseElement();
                    builder.OpenElement(88, "td");
                    builder.AddContent(89, BelemetryDiagnosticJson.CategoryName(e.Category));
                    builder.AddContent(90, " (");
                    builder.AddContent(91, BelemetryDiagnosticJson.SourceName(e.Source));
                    builder.AddContent(92, ")");
                    builder.CloseElement();
                    builder.OpenElement(94, "td");
                    builder.AddContent(95, Describe(capture, e));
                    builder.CloseElement();
                    builder.OpenElement(97, "td");
                    builder.OpenElement(98, "button");
                    builder.AddAttribute(99, "type", "button");
                    builder.AddAttribute(100, "class", "bit-belemetry-preview-remove");
                    builder.AddAttribute(101, "aria-label", "Remove event " + BelemetryDiagnosticJson.EventId(e));
                    // The lambda captures this iteration's event, so each Remove button excludes
                    // its own row.
                    builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Exclude(e)));
                    builder.AddContent(103, "Remove");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();

                // Continuing the example above, the note reports 30 earlier events that are not
                // listed but are still in the report.
                if (MaxEventsShown > 0 && events.Count > MaxEventsShown)
                {
                    builder.OpenElement(104, "p");
                    builder.AddAttribute(105, "class", "bit-belemetry-preview-note");
                    builder.AddContent(106, (events.Count - MaxEventsShown).ToString(CultureInfo.InvariantCulture));
                    builder.AddContent(107, " earlier event(s) are not listed here but are in the report: untick their section above to leave them out.");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            var groups = capture.ExceptionGroups;

            // ExceptionGroups may be null or empty; in both cases the Errors block is omitted.
            if (groups != null && groups.Count > 0)
            {
                builder.OpenElement(108, "details");
                builder.AddAttribute(109, "class", "bit-belemetry-preview-groups");
                builder.OpenElement(110, "summary");
                builder.AddContent(111, "Errors (");
                builder.AddContent(112, groups.Count);
                builder.AddContent(113, ")");
                builder.CloseElement();
                builder.OpenElement(115, "ul");

                foreach (var group in groups)
                {
                    builder.OpenElement(116, "li");
                    builder.AddContent(117, group.ExceptionType);
                    builder.AddContent(118, " ");
                    // A group without a message template shows only its type and count, for
                    // example "X  (3x)".
                    builder.AddContent(119, group.MessageTemplate == null ? "" : "- " + group.MessageTemplate);
                    builder.AddContent(120, " (");
                    builder.AddContent(121, group.Count.ToString(CultureInfo.InvariantCulture));
                    builder.AddContent(122, "x)");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            if (capture.MissingEvidence.Count > 0)
            {
                builder.OpenElement(123, "details");
                builder.AddAttribute(124, "class", "bit-belemetry-preview-missing");
                builder.OpenElement(125, "summary");
                builder.AddContent(126, "What the report cannot show (");
                builder.AddContent(127, capture.MissingEvidence.Count);
                builder.AddContent(128, ")");
                builder.CloseElement();
                builder.OpenElement(130, "ul");

                foreach (var missing in capture.MissingEvidence)
                {
                    builder.OpenElement(131, "li");
                    builder.AddContent(132, missing);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(133, "details");
            builder.AddAttribute(134, "class", "bit-belemetry-preview-markdown");
            builder.AddMarkupContent(135, "<summary>The report, as it will be sent</summary>");
            builder.OpenElement(136, "pre");
            // Regenerated on every render, so it reflects the current section ticks, removed
            // events and applied description.
            builder.AddContent(137, capture.ToMarkdown());
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(138, "p");
            builder.AddAttribute(139, "class", "bit-belemetry-preview-status");
            builder.AddAttribute(140, "role", "status");
            builder.AddAttribute(141, "aria-live", "polite");
            // The paragraph is always rendered, even when _status is null, so the live region
            // already exists when a message is later written into it.
            builder.AddContent(142, _status);
            builder.CloseElement();

            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "bit-belemetry-preview-actions");
            builder.OpenElement(145, "button");
            builder.AddAttribute(146, "type", "button");
            builder.AddAttribute(147, "class", "bit-belemetry-preview-confirm");
            // Disabled while ConfirmAsync runs, so a double click cannot confirm or download
            // twice.
            builder.AddAttribute(148, "disabled", _busy);
            builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
            builder.AddContent(150, ConfirmText);
            builder.CloseElement();
            builder.AddContent(151, " ");
            builder.OpenElement(152, "button");
            builder.AddAttribute(153, "type", "button");
            builder.AddAttribute(154, "class", "bit-belemetry-preview-cancel");
            builder.AddAttribute(155, "disabled", _busy);
            builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
            builder.AddContent(157, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
