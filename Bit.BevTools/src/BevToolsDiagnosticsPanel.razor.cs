/*
 * Renders a diagnostics tab in two columns: on the left, findings from Session.Diagnostics with a
 * toolbar, and on the right, the registered rules and the configured thresholds. OnParametersSet
 * takes a snapshot of the findings into _active and _dismissed, and the findings list is drawn
 * only from that snapshot. The rules table and thresholds are read straight from Session on every
 * render. Buttons either change diagnostic state through Session.Diagnostics (Rerun, Clear,
 * Dismiss) or navigate through Host (SelectComponent, SelectEvent, ShowPanel). Changes made by
 * Clear and Dismiss show up in the list only after OnParametersSet runs again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools;

/// <summary>
/// Builds its render tree by hand. Every sequence number is a fixed literal that rises through the
/// method, and the diff matches frames by these numbers. An added element therefore needs a number
/// of its own and must not reuse one.
/// </summary>
public class BevToolsDiagnosticsPanel : BevToolsTab
{
    /// <summary>
    /// Findings the list will show: only undismissed ones, or every finding when _showDismissed is
    /// set. Both the header count and the list loop read this field.
    /// </summary>
    private List<BevToolsDiagnosticRecord> _active = [];
    /// <summary>
    /// Counts dismissed findings across all findings, whatever the toggle says. With 5 findings of
    /// which 2 are dismissed, it stays 2 in both views.
    /// </summary>
    private int _dismissed;
    /// <summary>
    /// Starts false, so dismissed findings are hidden until the checkbox is ticked.
    /// </summary>
    private bool _showDismissed;

    /// <summary>
    /// Recomputes both fields from the current findings on every call. The checkbox handler also
    /// calls it, so it must stay free of side effects beyond these fields.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Counts and filters the same sequence, so the count and the filtered list come from a
        // single read.
        var all = Session.Diagnostics.Findings;
        _dismissed = all.Count(f => f.Dismissed);
        _active = all.Where(f => _showDismissed || !f.Dismissed).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-split");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bev-left");
        builder.AddAttribute(4, "style", "flex-basis:64%");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bev-toolbar");
        // AddMarkupContent writes raw HTML and is used only for fixed literals. Values taken from
        // diagnostics go through AddContent, which encodes them as text.
        builder.AddMarkupContent(7, "<strong>Findings</strong>\r\n            ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "bev-muted");
        builder.AddContent(10, _active.Count);
        builder.AddMarkupContent(11, " active · ");
        builder.AddContent(12, _dismissed);
        builder.AddContent(13, " dismissed");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n            <span style=\"margin-left:auto\"></span>\r\n            ");
        builder.OpenElement(15, "label");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "checkbox");
        builder.AddAttribute(18, "checked", _showDismissed);
        // The handler sets the flag and rebuilds the filtered list in place. The component then
        // renders from the new _active without waiting for new parameters.
        builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Any value that is not a bool counts as unchecked, so a missing or odd value hides
            // dismissed findings.
            _showDismissed = e.Value is bool isChecked && isChecked;
            OnParametersSet();
        }));
        builder.CloseElement();
        builder.AddContent(20, " show dismissed");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n            ");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        // Runs the rules and brings back what Clear removed. The visible list is rebuilt only when OnParametersSet runs.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.Diagnostics.Rerun()));
        builder.AddContent(25, "Re-run");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n            ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        // Clears through Session only. This component's snapshot keeps the old records until
        // OnParametersSet runs again.
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.Diagnostics.Clear()));
        builder.AddContent(30, "Clear");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(31, "\r\n        ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "bev-scroll");
        // Shows the empty-state text when the snapshot is empty. The loop below then adds nothing,
        // so the two never appear together.
        if (_active.Count == 0)
        {
            builder.AddMarkupContent(34, "<div class=\"bev-empty\">No findings. Rules run every second on recent activity and only report evidence-backed patterns (render storms, cascades, slow renders, duplicate requests, slow interop, repeated errors, DI lifetime problems).</div>");
        }

        // Every record reuses the same sequence numbers 35 to 84, and no key is set, so rows are
        // matched by position from one render to the next.
        foreach (var record in _active)
        {
            var diagnostic = record.Diagnostic;

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "bev-diag");
            // Dismissed records only appear when the toggle is on, and then they are drawn at half
            // opacity. Other records get an empty style.
            builder.AddAttribute(37, "style", record.Dismissed ? "opacity:.5" : "");

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "bev-diag-title");
            builder.OpenElement(40, "span");
            // The CSS class comes from the severity's enum name in lower case. A value named
            // Warning, for example, gives "bev-sev-dot bev-warning".
            builder.AddAttribute(41, "class", "bev-sev-dot bev-" + diagnostic.Severity.ToString().ToLowerInvariant());
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n                        ");
            builder.AddContent(43, diagnostic.Title);
            builder.AddMarkupContent(44, "\r\n                        ");
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "bev-chip");
            builder.AddContent(47, diagnostic.RuleId);
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n                        ");
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "bev-muted");
            builder.AddContent(51, "first seen ");
            // Shows both the first and the latest time the finding was reported, so an old finding
            // that is still firing stands apart from a stale one.
            builder.AddContent(52, BevToolsFmt.Ago(record.FirstSeen));
            builder.AddMarkupContent(53, " · still reported ");
            builder.AddContent(54, BevToolsFmt.Ago(record.LastSeen));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(55, "\r\n                    ");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "bev-diag-evidence");
            builder.AddContent(58, diagnostic.Evidence);
            builder.CloseElement();

            // A null Suggestion leaves the whole suggestion block out. An empty string still
            // renders the block with the icon.
            if (diagnostic.Suggestion != null)
            {
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "bev-diag-suggestion");
                builder.AddMarkupContent(61, "💡 ");
                builder.AddContent(62, diagnostic.Suggestion);
                builder.CloseElement();
            }

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "bev-diag-actions");

            // The button appears only when ComponentInstanceId holds a value. The pattern copies
            // that value into a local, so the lambda captures a plain long.
            if (diagnostic.ComponentInstanceId is long componentId)
            {
                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "type", "button");
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectComponent(componentId)));
                builder.AddMarkupContent(68, "Component ↗");
                builder.CloseElement();
            }

            var related = diagnostic.RelatedEventIds;
            // The property pattern skips both a null list and an empty one. The button jumps only
            // to the first related event, related[0].
            if (related is { Count: > 0 })
            {
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "type", "button");
                builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(related[0])));
                builder.AddMarkupContent(72, "Events ↗");
                builder.CloseElement();
            }

            // The prefix check is ordinal and case-sensitive. A rule id beginning "di." offers the
            // services panel, while "DI." or "dix" does not.
            if (diagnostic.RuleId.StartsWith("di.", StringComparison.Ordinal))
            {
                builder.OpenElement(73, "button");
                builder.AddAttribute(74, "type", "button");
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.ShowPanel("services", null)));
                builder.AddMarkupContent(76, "Services ↗");
                builder.CloseElement();
            }

            // Only a positive id counts as a timeline link. Zero or a negative id shows no button.
            if (record.TimelineEventId > 0)
            {
                builder.OpenElement(77, "button");
                builder.AddAttribute(78, "type", "button");
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(record.TimelineEventId)));
                builder.AddMarkupContent(80, "Timeline ↗");
                builder.CloseElement();
            }

            // Dismissed records get no Dismiss button. Nothing here undismisses a finding, but the
            // Rerun comment above covers Clear, not dismissal.
            if (!record.Dismissed)
            {
                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "type", "button");
                // Dismissal goes by EffectiveFingerprint, not by record, so every finding that
                // shares the fingerprint is affected. The foreach variable is new on each pass, so
                // each button captures its own diagnostic.
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.Diagnostics.Dismiss(diagnostic.EffectiveFingerprint)));
                builder.AddContent(84, "Dismiss");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the scroll area first, then the left column; the left column is still open at
        // this point.
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(85, "\r\n    ");
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "bev-right");

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "bev-section");
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "bev-section-title");
        builder.AddContent(92, "Rules (");
        // The rule count and the table rows below read Session.Diagnostics.Rules directly, so they
        // stay current even when the findings snapshot is stale.
        builder.AddContent(93, Session.Diagnostics.Rules.Count);
        builder.AddContent(94, ")");
        builder.CloseElement();
        builder.AddMarkupContent(95, "\r\n            ");
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "bev-section-body");
        builder.OpenElement(98, "table");
        builder.AddMarkupContent(99, "<thead><tr><th>Id</th><th>Rule</th><th></th></tr></thead>\r\n                    ");
        builder.OpenElement(100, "tbody");
        foreach (IBevToolsDiagnosticRule rule in Session.Diagnostics.Rules)
        {
            // Disabled rules stay in the table and are marked with a chip; a rule missing from
            // DisabledRules shows an empty third cell.
            var disabled = Session.Options.Diagnostics.DisabledRules.Contains(rule.Id);
            builder.OpenElement(101, "tr");
            builder.OpenElement(102, "td");
            builder.AddAttribute(103, "class", "bev-mono");
            builder.AddContent(104, rule.Id);
            builder.CloseElement();
            builder.OpenElement(105, "td");
            builder.OpenElement(106, "strong");
            builder.AddContent(107, rule.Title);
            builder.CloseElement();
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "bev-muted");
            builder.AddContent(110, rule.Description);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(111, "td");
            if (disabled)
            {
                builder.AddMarkupContent(112, "<span class=\"bev-chip bev-warn\">disabled</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        // The four closes end tbody, table, section body and section, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(113, "\r\n        ");
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "bev-section");
        builder.AddMarkupContent(116, "<div class=\"bev-section-title\">Thresholds</div>\r\n            ");
        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "bev-section-body");
        // Thresholds are read live from options on each render. Each row prints the value exactly
        // as stored, with fixed unit text after it.
        var options = Session.Options.Diagnostics;
        builder.OpenElement(119, "dl");
        builder.AddAttribute(120, "class", "bev-kv");

        builder.AddMarkupContent(121, "<dt>Render storm</dt>");
        builder.OpenElement(122, "dd");
        builder.AddMarkupContent(123, "≥ ");
        // The storm row joins two settings. With a count of 10 and a window of 1000, it reads "≥
        // 10 renders in 1000 ms".
        builder.AddContent(124, options.RenderStormCount);
        builder.AddContent(125, " renders in ");
        builder.AddContent(126, options.RenderStormWindowMs);
        builder.AddContent(127, " ms");
        builder.CloseElement();

        builder.AddMarkupContent(128, "\r\n                    ");
        builder.AddMarkupContent(129, "<dt>Render cascade</dt>");
        builder.OpenElement(130, "dd");
        builder.AddMarkupContent(131, "≥ ");
        builder.AddContent(132, options.RenderCascadeSize);
        builder.AddContent(133, " components in one batch");
        builder.CloseElement();

        builder.AddMarkupContent(134, "\r\n                    ");
        builder.AddMarkupContent(135, "<dt>Slow render</dt>");
        builder.OpenElement(136, "dd");
        builder.AddMarkupContent(137, "≥ ");
        builder.AddContent(138, options.SlowRenderMs);
        builder.AddContent(139, " ms");
        builder.CloseElement();

        builder.AddMarkupContent(140, "\r\n                    ");
        builder.AddMarkupContent(141, "<dt>Slow event handler</dt>");
        builder.OpenElement(142, "dd");
        builder.AddMarkupContent(143, "≥ ");
        builder.AddContent(144, options.SlowEventHandlerMs);
        builder.AddContent(145, " ms");
        builder.CloseElement();

        builder.AddMarkupContent(146, "\r\n                    ");
        builder.AddMarkupContent(147, "<dt>Duplicate HTTP</dt>");
        builder.OpenElement(148, "dd");
        builder.AddMarkupContent(149, "≥ ");
        builder.AddContent(150, options.DuplicateHttpCount);
        builder.AddContent(151, " identical in ");
        builder.AddContent(152, options.DuplicateHttpWindowMs);
        builder.AddContent(153, " ms");
        builder.CloseElement();

        builder.AddMarkupContent(154, "\r\n                    ");
        builder.AddMarkupContent(155, "<dt>Slow HTTP</dt>");
        builder.OpenElement(156, "dd");
        builder.AddMarkupContent(157, "≥ ");
        builder.AddContent(158, options.SlowHttpMs);
        builder.AddContent(159, " ms");
        builder.CloseElement();

        builder.AddMarkupContent(160, "\r\n                    ");
        builder.AddMarkupContent(161, "<dt>Slow JS interop</dt>");
        builder.OpenElement(162, "dd");
        builder.AddMarkupContent(163, "≥ ");
        builder.AddContent(164, options.SlowJsInteropMs);
        builder.AddContent(165, " ms");
        builder.CloseElement();

        builder.AddMarkupContent(166, "\r\n                    ");
        builder.AddMarkupContent(167, "<dt>Excessive JS interop</dt>");
        builder.OpenElement(168, "dd");
        builder.AddMarkupContent(169, "≥ ");
        builder.AddContent(170, options.ExcessiveJsInteropCount);
        // The label describes the count as a per-second rate to one identifier; this code only
        // prints the number.
        builder.AddContent(171, " calls/s to one identifier");
        builder.CloseElement();

        builder.AddMarkupContent(172, "\r\n                    ");
        builder.AddMarkupContent(173, "<dt>Repeated error</dt>");
        builder.OpenElement(174, "dd");
        builder.AddMarkupContent(175, "≥ ");
        // No window is shown for this threshold, only the occurrence count.
        builder.AddContent(176, options.RepeatedErrorCount);
        builder.AddContent(177, " occurrences");
        builder.CloseElement();

        // Closes the key/value list before the configuration hint, which sits outside it but still
        // inside the section body.
        builder.CloseElement();
        builder.AddMarkupContent(178, "\r\n                ");
        // Raw markup, so the arrow in the lambda must stay escaped as &gt;. Otherwise it would be
        // parsed as HTML.
        builder.AddMarkupContent(179, "<div class=\"bev-muted\">Configure in <code>AddBitBevToolsServices(o =&gt; o.Diagnostics…)</code>.</div>");
        builder.CloseElement();
        builder.CloseElement();

        // These last two closes end the right column and then the outer split container.
        builder.CloseElement();
        builder.CloseElement();
    }
}
