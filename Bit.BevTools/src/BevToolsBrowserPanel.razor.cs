/*
 * Renders the browser tab of the BevTools panel from the state in Session.Browser, Session.Options
 * and Session.Platform, and passes user actions on to Host. When the browser bridge is not
 * attached, only a hint is drawn. Otherwise the tree has five parts in order: a stat grid, a
 * responsiveness section, an accessibility section, a storage section and an environment list. The
 * two buttons run CheckAccessibilityAsync and ReadStorageAsync, which await Host and then call
 * StateHasChanged so the new Session state is drawn. Row clicks call Host.SelectEvent,
 * Host.SelectComponent or Host.HighlightFindingAsync. StorageTable and AppStorageView return
 * RenderFragments that BuildRenderTree inserts into the storage section.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools;

/// <summary>
/// A tab component that draws its whole tree in code by overriding BuildRenderTree; Session, Host
/// and StateHasChanged are inherited members it reads and calls but does not define.
/// </summary>
public class BevToolsBrowserPanel : BevToolsTab
{
    /// <summary>
    /// Awaits Host's accessibility check, passing false, and then re-renders so that whatever
    /// Session.Browser holds afterwards (findings, an error, the check time) is drawn. Nothing in
    /// this method redraws while the check is still running.
    /// </summary>
    private async Task CheckAccessibilityAsync()
    {
        await Host.CheckAccessibilityAsync(false);
        StateHasChanged();
    }

    private async Task ReadStorageAsync()
    {
        // The flag is set and rendered before the await, so the storage section shows its
        // "Reading…" line while the load is in progress. This method never sets the flag back to
        // false; the final StateHasChanged draws whatever state the load left behind.
        Session.Browser.StorageReading = true;
        StateHasChanged();
        await Host.LoadStorageAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Builds the panel from top to bottom. Each sequence number belongs to one call site and stays
    /// the same on every render, including inside loops, because Blazor's diff matches frames by
    /// these numbers. They rise in source order and must never depend on data. Every OpenElement is
    /// paired with a CloseElement inside the same branch, so the nesting below follows the if/else
    /// structure exactly.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "bev-scroll");
        __builder.AddAttribute(2, "style", "flex:1");

        var browser = Session.Browser;
        // Only BridgeAttached equal to false shows the hint. Every other value takes the else
        // branch with the full panel.
        if (browser.BridgeAttached == false)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "bev-empty");
            __builder.AddContent(5, "Browser bridge not attached");
            // Appends ": " and the error only when one is set. Without an error the hint reads
            // "Browser bridge not attached. Enable …"; with one it reads "Browser bridge not
            // attached: <error>. Enable …".
            __builder.AddContent(6, browser.BridgeError != null ? $": {browser.BridgeError}" : "");
            __builder.AddContent(7, ". Enable ");
            __builder.AddMarkupContent(8, "<code>EnableBrowserBridge</code> and make sure ");
            __builder.AddMarkupContent(9, "<code>_content/Bit.BevTools/bit-bevtools.js</code> is served.");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "bev-stat-grid");

            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "bev-stat");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "bev-stat-value");
            // Online has three states: true gives "online", false gives "offline", and any other
            // value, such as null, gives "?".
            __builder.AddContent(16, browser.Online == true ? "online" : browser.Online == false ? "offline" : "?");
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "<div class=\"bev-stat-label\">connectivity</div>");
            __builder.CloseElement();
            __builder.AddMarkupContent(18, "\r\n            ");

            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "bev-stat");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "bev-stat-value");
            __builder.AddContent(23, browser.Visibility ?? "?");
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "<div class=\"bev-stat-label\">page visibility</div>");
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n            ");

            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "bev-stat");
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "bev-stat-value");
            __builder.AddContent(30, browser.ReconnectState ?? "–");
            __builder.CloseElement();
            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "bev-stat-label");
            __builder.AddMarkupContent(33, "reconnect state · ");
            __builder.AddContent(34, browser.ReconnectCount);
            __builder.AddContent(35, " reconnects");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\r\n            ");

            __builder.OpenElement(37, "div");
            __builder.AddAttribute(38, "class", "bev-stat");
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "bev-stat-value");
            // Heap figures are optional and go through BevToolsFmt.Num before " MB" is added.
            // Without a used value the card shows "n/a". Without a limit the label ends in
            // "(Chromium only)" instead of "of N MB".
            __builder.AddContent(41, browser.JsHeapUsedMb is { } heapUsed ? $"{BevToolsFmt.Num(heapUsed)} MB" : "n/a");
            __builder.CloseElement();
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "bev-stat-label");
            __builder.AddContent(44, "JS heap used ");
            __builder.AddContent(45, browser.JsHeapLimitMb is { } heapLimit ? $"of {BevToolsFmt.Num(heapLimit)} MB" : "(Chromium only)");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(46, "\r\n            ");

            __builder.OpenElement(47, "div");
            __builder.AddAttribute(48, "class", "bev-stat");
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "class", "bev-stat-value");
            // The load time and the DOMContentLoaded time fall back to "n/a" independently, so
            // either one can be present without the other.
            __builder.AddContent(51, browser.NavigationLoadMs is { } navLoad ? BevToolsFmt.Ms(navLoad) : "n/a");
            __builder.CloseElement();
            __builder.OpenElement(52, "div");
            __builder.AddAttribute(53, "class", "bev-stat-label");
            __builder.AddContent(54, "page load (DOMContentLoaded ");
            __builder.AddContent(55, browser.DomContentLoadedMs is { } dom ? BevToolsFmt.Ms(dom) : "n/a");
            __builder.AddContent(56, ")");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(57, "\r\n            ");

            __builder.OpenElement(58, "div");
            __builder.AddAttribute(59, "class", "bev-stat");
            __builder.OpenElement(60, "div");
            __builder.AddAttribute(61, "class", "bev-stat-value");
            // ToString runs only when the count has a value; a null count shows "n/a".
            __builder.AddContent(62, browser.ResourceCount?.ToString() ?? "n/a");
            __builder.CloseElement();
            __builder.AddMarkupContent(63, "<div class=\"bev-stat-label\">resources loaded</div>");
            __builder.CloseElement();
            __builder.AddMarkupContent(64, "\r\n            ");

            __builder.OpenElement(65, "div");
            __builder.AddAttribute(66, "class", "bev-stat");
            __builder.OpenElement(67, "div");
            __builder.AddAttribute(68, "class", "bev-stat-value");
            __builder.AddContent(69, browser.JsErrorCount);
            __builder.CloseElement();
            __builder.AddMarkupContent(70, "<div class=\"bev-stat-label\">JS errors</div>");
            __builder.CloseElement();
            __builder.AddMarkupContent(71, "\r\n            ");

            __builder.OpenElement(72, "div");
            __builder.AddAttribute(73, "class", "bev-stat");
            __builder.OpenElement(74, "div");
            __builder.AddAttribute(75, "class", "bev-stat-value");
            __builder.AddContent(76, browser.JsToDotNetCalls);
            __builder.CloseElement();
            __builder.OpenElement(77, "div");
            __builder.AddAttribute(78, "class", "bev-stat-label");
            __builder.AddMarkupContent(79, "JS → .NET calls");
            // The suffix appears only for a positive unlisted count. For example, 3 gives "JS →
            // .NET calls · 3 counted, not listed"; zero leaves the label bare.
            __builder.AddContent(80, browser.JsToDotNetUnlisted > 0 ? $" · {browser.JsToDotNetUnlisted} counted, not listed" : "");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();

            __builder.AddMarkupContent(81, "\r\n        ");
            __builder.OpenElement(82, "div");
            __builder.AddAttribute(83, "class", "bev-section");
            var responsiveness = browser.Responsiveness;
            __builder.AddMarkupContent(84, "<div class=\"bev-section-title\">Responsiveness <span class=\"bev-muted\" style=\"font-weight:normal\">what the browser measured: interactions to the next paint, frames it could not paint on time</span></div>\r\n            ");
            __builder.OpenElement(85, "div");
            __builder.AddAttribute(86, "class", "bev-section-body");
            // With tracking turned off in the options, only a note is drawn. The stats, support
            // notes and tables are all skipped, and the section body is still closed after the
            // if/else.
            if (Session.Options.TrackResponsiveness == false)
            {
                __builder.AddMarkupContent(87, "<div class=\"bev-muted\">Off (<code>BevToolsOptions.TrackResponsiveness</code>).</div>");
            }
            else
            {
                var support = responsiveness.Support;
                // isUnknown is true only when a support report exists and it lacks both long
                // animation frames and long tasks. In that case the three frame cards show "–"
                // instead of counts and durations that would read as zero. With no support report
                // at all, isUnknown is false and the numbers are shown as they are.
                var isUnknown = support is not null && support.LongAnimationFrame == false && support.LongTask == false;

                __builder.OpenElement(88, "div");
                __builder.AddAttribute(89, "class", "bev-stat-grid");

                __builder.OpenElement(90, "div");
                __builder.AddAttribute(91, "class", "bev-stat");
                __builder.OpenElement(92, "div");
                // The value gets the bev-err class only when INP is known and is at or above
                // Diagnostics.SlowInteractionMs. An unknown INP gets an empty class suffix.
                __builder.AddAttribute(93, "class", $"bev-stat-value {(responsiveness.InteractionToNextPaintMs is { } slowInp && slowInp >= Session.Options.Diagnostics.SlowInteractionMs ? "bev-err" : "")}");
                __builder.AddContent(94, responsiveness.InteractionToNextPaintMs is { } inp ? BevToolsFmt.Ms(inp) : "–");
                __builder.CloseElement();
                __builder.OpenElement(95, "div");
                __builder.AddAttribute(96, "class", "bev-stat-label");
                // The tooltip formats 10000 with "N0" under the invariant culture, so it reads
                // "10,000" in every locale.
                __builder.AddAttribute(97, "title", $"Interaction to Next Paint over the interactions BevTools saw (the newest {10000.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}): the slowest, ignoring one in every 50");
                __builder.AddMarkupContent(98, "INP · ");
                __builder.AddContent(99, responsiveness.InteractionCount);
                __builder.AddContent(100, " interactions");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(101, "\r\n                        ");

                __builder.OpenElement(102, "div");
                __builder.AddAttribute(103, "class", "bev-stat");
                __builder.OpenElement(104, "div");
                __builder.AddAttribute(105, "class", "bev-stat-value");
                // Shows the slowest interaction's duration, or "–" when there is none.
                __builder.AddContent(106, responsiveness.SlowestInteraction is null ? "–" : BevToolsFmt.Ms(responsiveness.SlowestInteraction.DurationMs));
                __builder.CloseElement();
                __builder.OpenElement(107, "div");
                __builder.AddAttribute(108, "class", "bev-stat-label");
                __builder.AddContent(109, "slowest");
                // The label adds ": name" and then " on target" only when a target is set, giving
                // for example ": click on <target>". With no slowest interaction it stays
                // "slowest".
                __builder.AddContent(110, responsiveness.SlowestInteraction is { } slowest ? $": {slowest.Name}{(slowest.Target is not null ? $" on {slowest.Target}" : "")}" : "");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(111, "\r\n                        ");

                __builder.OpenElement(112, "div");
                __builder.AddAttribute(113, "class", "bev-stat");
                __builder.OpenElement(114, "div");
                __builder.AddAttribute(115, "class", "bev-stat-value");
                // The count is formatted with the invariant culture, like the numbers in the
                // tooltip above.
                __builder.AddContent(116, isUnknown ? "–" : responsiveness.LongFrameCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                __builder.CloseElement();
                __builder.OpenElement(117, "div");
                __builder.AddAttribute(118, "class", "bev-stat-label");
                __builder.AddMarkupContent(119, "long frames · longest ");
                __builder.AddContent(120, isUnknown ? "–" : BevToolsFmt.Ms(responsiveness.LongestFrameMs));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(121, "\r\n                        ");

                __builder.OpenElement(122, "div");
                __builder.AddAttribute(123, "class", "bev-stat");
                __builder.OpenElement(124, "div");
                __builder.AddAttribute(125, "class", "bev-stat-value");
                __builder.AddContent(126, isUnknown ? "–" : BevToolsFmt.Ms(responsiveness.TotalBlockingMs));
                __builder.CloseElement();
                __builder.AddMarkupContent(127, "<div class=\"bev-stat-label\">blocking time in them</div>");
                __builder.CloseElement();

                __builder.CloseElement();

                // A support note appears only when a support report exists and Event Timing or
                // long animation frames is missing. The pieces form one sentence. No Event Timing
                // with frames present gives "This browser measures no interactions (no Event
                // Timing). Chromium reports both." Event Timing present with frames missing and
                // long tasks present gives "This browser reports long tasks, without the scripts
                // that ran in them. Chromium reports both."
                if (support is not null && (support.EventTiming == false || support.LongAnimationFrame == false))
                {
                    __builder.OpenElement(128, "div");
                    __builder.AddAttribute(129, "class", "bev-muted");
                    __builder.AddContent(130, "This browser ");
                    __builder.AddContent(131, support.EventTiming == false ? "measures no interactions (no Event Timing)" : "");
                    // " and " joins the two halves only when both Event Timing and long animation
                    // frames are missing.
                    __builder.AddContent(132, support.EventTiming == false && support.LongAnimationFrame == false ? " and " : "");
                    // The long-task wording is chosen only when long animation frames are missing.
                    // LongTask then decides between the partial report and "reports no long
                    // frames".
                    __builder.AddContent(133, support.LongAnimationFrame == false
                        ? support.LongTask
                            ? "reports long tasks, without the scripts that ran in them"
                            : "reports no long frames"
                        : "");
                    __builder.AddContent(134, ". Chromium reports both.");
                    __builder.CloseElement();
                }

                // The note is added only when Session.Platform is exactly "Server"; any other
                // platform skips it.
                if (Session.Platform == "Server")
                {
                    __builder.AddMarkupContent(135, "<div class=\"bev-muted\">On a circuit an event handler runs on the server, after the browser painted: an interaction's time is the browser's part; the circuit's is its inbound message's (Timeline).</div>");
                }

                // The list is reversed so its last entries come first, then filtered to 50 ms or
                // more and cut to 20. For example, with 30 stored interactions of which 25 last at
                // least 50 ms, the table shows the last 20 of those 25, last first.
                // Enumerable.Reverse is called statically: if Interactions is a List<T>, an
                // instance call would bind to List<T>.Reverse, which reverses the list in place
                // and returns nothing.
                var interactions = Enumerable.Reverse(responsiveness.Interactions)
                    .Where(i => i.DurationMs >= 50)
                    .Take(20)
                    .ToList();
                // The table, including its header, is drawn only when at least one interaction
                // passed the filter.
                if (interactions.Count > 0)
                {
                    __builder.OpenElement(136, "table");
                    __builder.AddMarkupContent(137, "<thead><tr><th>Time</th><th>Interaction</th><th class=\"bev-num\">Next paint</th><th class=\"bev-num\">Input delay</th><th class=\"bev-num\">Processing</th><th class=\"bev-num\">Presentation</th><th>Ran</th></tr></thead>\r\n                            ");
                    __builder.OpenElement(138, "tbody");
                    foreach (var interaction in interactions)
                    {
                        __builder.OpenElement(139, "tr");
                        // Rows are listed from 50 ms up, but they are marked as warnings only from
                        // Diagnostics.SlowInteractionMs. With a threshold of 200, a 120 ms
                        // interaction is listed without the bev-sev-warning class.
                        __builder.AddAttribute(140, "class", $"bev-row {(interaction.DurationMs >= Session.Options.Diagnostics.SlowInteractionMs ? "bev-sev-warning" : "")}");
                        // A foreach variable is fresh on each iteration, so each row's click
                        // handler selects that row's own TimelineEventId.
                        __builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(interaction.TimelineEventId)));

                        __builder.OpenElement(142, "td");
                        __builder.AddAttribute(143, "class", "bev-mono");
                        __builder.AddContent(144, BevToolsFmt.Time(interaction.At));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(145, "\r\n                                        ");
                        __builder.OpenElement(146, "td");
                        __builder.AddAttribute(147, "class", "bev-mono bev-truncate");
                        __builder.AddAttribute(148, "style", "max-width:220px");
                        __builder.AddContent(149, interaction.Name);
                        __builder.AddContent(150, " ");
                        __builder.AddContent(151, interaction.Target is not null ? $"on {interaction.Target}" : "");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(152, "\r\n                                        ");
                        __builder.OpenElement(153, "td");
                        __builder.AddAttribute(154, "class", "bev-num");
                        __builder.AddContent(155, BevToolsFmt.Ms(interaction.DurationMs));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(156, "\r\n                                        ");
                        __builder.OpenElement(157, "td");
                        __builder.AddAttribute(158, "class", "bev-num");
                        __builder.AddContent(159, BevToolsFmt.Ms(interaction.InputDelayMs));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(160, "\r\n                                        ");
                        __builder.OpenElement(161, "td");
                        __builder.AddAttribute(162, "class", "bev-num");
                        __builder.AddContent(163, BevToolsFmt.Ms(interaction.ProcessingMs));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(164, "\r\n                                        ");
                        __builder.OpenElement(165, "td");
                        __builder.AddAttribute(166, "class", "bev-num");
                        __builder.AddContent(167, BevToolsFmt.Ms(interaction.PresentationMs));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(168, "\r\n                                        ");
                        __builder.OpenElement(169, "td");
                        __builder.AddAttribute(170, "class", "bev-truncate bev-muted");
                        __builder.AddAttribute(171, "style", "max-width:220px");
                        // The full handler text is also the tooltip, because the cell is truncated
                        // at 220px. A missing title shows "–".
                        __builder.AddAttribute(172, "title", interaction.HandlerTitle);
                        __builder.AddContent(173, interaction.HandlerTitle ?? "–");
                        __builder.CloseElement();

                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                // Frames are reversed and cut to 20 with no duration filter here, unlike
                // interactions, so every entry in Frames can be listed.
                var frames = Enumerable.Reverse(responsiveness.Frames)
                    .Take(20)
                    .ToList();
                if (frames.Count > 0)
                {
                    __builder.OpenElement(174, "table");
                    __builder.AddMarkupContent(175, "<thead><tr><th>Time</th><th class=\"bev-num\">Frame</th><th class=\"bev-num\">Blocking</th><th>What ran in it</th></tr></thead>\r\n                            ");
                    __builder.OpenElement(176, "tbody");
                    foreach (var frame in frames)
                    {
                        __builder.OpenElement(177, "tr");
                        // The warning class compares the frame's blocking time, not its duration,
                        // with Diagnostics.LongFrameBlockingMs.
                        __builder.AddAttribute(178, "class", $"bev-row {(frame.BlockingMs >= Session.Options.Diagnostics.LongFrameBlockingMs ? "bev-sev-warning" : "")}");
                        __builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(frame.TimelineEventId)));

                        __builder.OpenElement(180, "td");
                        __builder.AddAttribute(181, "class", "bev-mono");
                        __builder.AddContent(182, BevToolsFmt.Time(frame.At));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(183, "\r\n                                        ");
                        __builder.OpenElement(184, "td");
                        __builder.AddAttribute(185, "class", "bev-num");
                        __builder.AddContent(186, BevToolsFmt.Ms(frame.DurationMs));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(187, "\r\n                                        ");
                        __builder.OpenElement(188, "td");
                        __builder.AddAttribute(189, "class", "bev-num");
                        __builder.AddContent(190, BevToolsFmt.Ms(frame.BlockingMs));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(191, "\r\n                                        ");
                        __builder.OpenElement(192, "td");
                        __builder.AddAttribute(193, "class", "bev-truncate");
                        __builder.AddAttribute(194, "style", "max-width:480px");
                        // Describe is called once for the tooltip and once for the text, so the
                        // full description stays readable on hover when the 480px cell truncates
                        // it.
                        __builder.AddAttribute(195, "title", BevToolsResponsiveness.Describe(frame));
                        __builder.AddContent(196, BevToolsResponsiveness.Describe(frame));
                        __builder.CloseElement();

                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (interactions.Count == 0)
                {
                    // This note appears only when both lists are empty. With interactions but no
                    // frames, the interaction table stands alone without it.
                    __builder.AddMarkupContent(197, "<div class=\"bev-muted\">Nothing slow yet: interactions of 50 ms or more and frames of 50 ms or more are listed here as they happen.</div>");
                }
            }
            // Closes the section body and the section. Both the tracking-off branch and the
            // tracking-on branch reach this point.
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(198, "\r\n        ");
            __builder.OpenElement(199, "div");
            __builder.AddAttribute(200, "class", "bev-section");
            __builder.OpenElement(201, "div");
            __builder.AddAttribute(202, "class", "bev-section-title");
            __builder.AddContent(203, "Accessibility ");
            __builder.AddMarkupContent(204, "<span class=\"bev-muted\" style=\"font-weight:normal\">automated checks of the page</span> ");
            __builder.OpenElement(205, "button");
            __builder.AddAttribute(206, "type", "button");
            __builder.AddAttribute(207, "style", "margin-left:auto;font-weight:normal");
            // The click runs CheckAccessibilityAsync, which re-renders after Host finishes.
            __builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAccessibilityAsync));
            // With AccessibilityCheckedAt set, the button reads "Check again (…)" with
            // BevToolsFmt.Ago of that time. Otherwise it reads "Check the page".
            __builder.AddContent(209, browser.AccessibilityCheckedAt.HasValue ? $"Check again ({BevToolsFmt.Ago(browser.AccessibilityCheckedAt)})" : "Check the page");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(210, "\r\n            ");
            __builder.OpenElement(211, "div");
            __builder.AddAttribute(212, "class", "bev-section-body");
            __builder.AddMarkupContent(213, "<div class=\"bev-muted\">\r\n                    Markup facts only: names of controls and fields, image alternatives, focusable content hidden from screen readers,\r\n                    tab order, broken id references, empty headings, the page's language. Contrast, focus order, whether a name\r\n                    makes sense and how a screen reader announces the page need a person (and the browser's accessibility tools).\r\n                </div>");

            // Four states, tested in this order. An error wins over any stored findings. An empty
            // list shows a single "0 findings" chip. A non-empty list becomes the table. A null
            // list draws nothing below the note.
            if (browser.AccessibilityError is { } accessibilityError)
            {
                __builder.OpenElement(214, "div");
                __builder.AddAttribute(215, "class", "bev-chip bev-err");
                __builder.AddContent(216, accessibilityError);
                __builder.CloseElement();
            }
            else if (browser.Accessibility is { Count: 0 })
            {
                __builder.AddMarkupContent(217, "<div><span class=\"bev-chip bev-ok\">0 findings</span></div>");
            }
            else if (browser.Accessibility is { } findings)
            {
                __builder.OpenElement(218, "table");
                __builder.AddMarkupContent(219, "<thead><tr><th>Check</th><th>WCAG</th><th>Element</th><th>Component</th><th>Why it matters</th><th></th></tr></thead>\r\n                        ");
                __builder.OpenElement(220, "tbody");
                // A for loop is used because the Show button needs the row's position. The for
                // variable i is shared by all iterations, so it is copied into index. A lambda
                // that captured i would see its final value, findings.Count, in every row.
                for (var i = 0; i < findings.Count; i++)
                {
                    var index = i;
                    var finding = findings[i];
                    __builder.OpenElement(221, "tr");
                    __builder.OpenElement(222, "td");
                    __builder.AddAttribute(223, "class", "bev-mono");
                    __builder.AddContent(224, finding.Rule);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(225, "\r\n                                    ");
                    __builder.OpenElement(226, "td");
                    __builder.AddContent(227, finding.Wcag);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(228, "\r\n                                    ");
                    __builder.OpenElement(229, "td");
                    __builder.AddAttribute(230, "class", "bev-mono");
                    __builder.AddContent(231, finding.Element);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(232, "\r\n                                    ");
                    __builder.OpenElement(233, "td");
                    // The component cell is a link only when the finding has an owning instance id
                    // and its TargetId equals the browser's current TargetId. Clicking the link
                    // selects that instance through Host.SelectComponent.
                    if (finding.InstanceId is { } owner && finding.TargetId == Session.Browser.TargetId)
                    {
                        __builder.OpenElement(234, "button");
                        __builder.AddAttribute(235, "type", "button");
                        __builder.AddAttribute(236, "class", "bev-link bev-mono");
                        __builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectComponent(owner)));
                        __builder.AddContent(238, finding.Component);
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(239, "span");
                        __builder.AddAttribute(240, "class", "bev-muted");
                        __builder.AddAttribute(241, "title", finding.OwnerUnknown);
                        // Fallback text: the component name if one is set, else "not found" when
                        // OwnerUnknown is set (it is also the tooltip), else "static markup".
                        __builder.AddContent(242, finding.Component ?? (finding.OwnerUnknown is not null ? "not found" : "static markup"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(243, "\r\n                                    ");
                    __builder.OpenElement(244, "td");
                    __builder.AddContent(245, finding.Message);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(246, "\r\n                                    ");
                    __builder.OpenElement(247, "td");
                    // A finding whose element is exactly "<html>" gets an empty cell. Every other
                    // element gets a Show button that passes the row's index and rule to
                    // Host.HighlightFindingAsync.
                    if (finding.Element != "<html>")
                    {
                        __builder.OpenElement(248, "button");
                        __builder.AddAttribute(249, "type", "button");
                        __builder.AddAttribute(250, "aria-label", $"Show {finding.Element} in the page");
                        __builder.AddAttribute(251, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.HighlightFindingAsync(index, finding.Rule)));
                        __builder.AddContent(252, "Show");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(253, "\r\n        ");
            __builder.OpenElement(254, "div");
            __builder.AddAttribute(255, "class", "bev-section");
            __builder.OpenElement(256, "div");
            __builder.AddAttribute(257, "class", "bev-section-title");
            __builder.AddContent(258, "Storage ");
            __builder.OpenElement(259, "button");
            __builder.AddAttribute(260, "type", "button");
            __builder.AddAttribute(261, "style", "margin-left:auto;font-weight:normal");
            __builder.AddAttribute(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadStorageAsync));
            // The button text switches from "Read storage" to "Refresh (…)" once StorageReadAt has
            // a value, with BevToolsFmt.Ago of that time.
            __builder.AddContent(263, browser.StorageReadAt.HasValue ? $"Refresh ({BevToolsFmt.Ago(browser.StorageReadAt)})" : "Read storage");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(264, "\r\n            ");
            __builder.OpenElement(265, "div");
            __builder.AddAttribute(266, "class", "bev-section-body");
            // The reading notice, the error and the tables are separate checks, not alternatives.
            // "Reading…", an error and the storage tables can all appear together.
            if (browser.StorageReading)
            {
                __builder.AddMarkupContent(267, "<div class=\"bev-muted\">Reading…</div>");
            }

            // The error text is shown in monospace after a fixed prefix.
            if (browser.StorageError is { } storageError)
            {
                __builder.OpenElement(268, "div");
                __builder.AddAttribute(269, "class", "bev-empty");
                __builder.AddContent(270, "Reading browser storage failed: ");
                __builder.OpenElement(271, "span");
                __builder.AddAttribute(272, "class", "bev-mono");
                __builder.AddContent(273, storageError);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // A null LocalStorage shows only the explanatory note. Any non-null list, even an
            // empty one, shows both storage headings and both tables.
            if (browser.LocalStorage is null)
            {
                __builder.AddMarkupContent(274, "<div class=\"bev-muted\">Storage is read only on request. Values are redacted in the browser when the key looks sensitive or the value looks like a token, so BevTools never receives them; other previews are truncated to 120 characters.</div>");
            }
            else
            {
                __builder.OpenElement(275, "strong");
                __builder.AddContent(276, "localStorage (");
                __builder.AddContent(277, browser.LocalStorage.Count);
                __builder.AddContent(278, ")");
                __builder.CloseElement();
                __builder.AddContent(279, StorageTable(browser.LocalStorage));
                __builder.OpenElement(280, "strong");
                __builder.AddContent(281, "sessionStorage (");
                // A null sessionStorage list counts as 0 in the heading.
                __builder.AddContent(282, browser.SessionStorage?.Count ?? 0);
                __builder.AddContent(283, ")");
                __builder.CloseElement();
                // The empty-array fallback lets StorageTable draw its "empty" line instead of
                // receiving null.
                __builder.AddContent(284, StorageTable(browser.SessionStorage ?? Array.Empty<BevToolsStorageEntry>()));

                // The app storage view is drawn only inside this branch. If LocalStorage is null,
                // AppStorage is not shown even when it is set.
                if (browser.AppStorage is { } app)
                {
                    __builder.AddContent(285, AppStorageView(app));
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(286, "\r\n        ");
            __builder.OpenElement(287, "div");
            __builder.AddAttribute(288, "class", "bev-section");
            __builder.AddMarkupContent(289, "<div class=\"bev-section-title\">Environment</div>\r\n            ");
            __builder.OpenElement(290, "div");
            __builder.AddAttribute(291, "class", "bev-section-body");
            __builder.OpenElement(292, "dl");
            __builder.AddAttribute(293, "class", "bev-kv");
            __builder.AddMarkupContent(294, "<dt>User agent</dt>");
            __builder.OpenElement(295, "dd");
            __builder.AddAttribute(296, "class", "bev-mono");
            __builder.AddContent(297, browser.UserAgent);
            __builder.CloseElement();
            __builder.AddMarkupContent(298, "\r\n                    ");
            __builder.AddMarkupContent(299, "<dt>Renderer</dt>");
            __builder.OpenElement(300, "dd");
            __builder.AddContent(301, Session.Platform);
            __builder.AddContent(302, " ");
            // The render mode suffix is added only when a name is set. Otherwise the renderer line
            // is the platform followed by a space.
            __builder.AddContent(303, Session.RenderModeName is not null ? $"· {Session.RenderModeName}" : "");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(304, "\r\n                ");
            __builder.AddMarkupContent(305, "<div class=\"bev-muted\">Everything else (network waterfall, DOM, WebSocket frames) stays in the browser's own DevTools; this panel only adds Blazor-relevant context.</div>");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment that draws quota and usage, cookies, IndexedDB, Cache Storage, service
    /// workers and then any errors, in that order. Nothing runs until BuildRenderTree adds the
    /// fragment with AddContent. Its sequence numbers belong to the fragment's own region and only
    /// need to stay fixed per call site.
    /// </summary>
    private RenderFragment AppStorageView(BevToolsAppStorage app) => __builder =>
    {
        __builder.AddMarkupContent(306, "<strong>Quota</strong>\r\n        ");
        __builder.OpenElement(307, "div");
        // The usage line needs both usage and quota. If either one is missing, the whole line
        // reads "not reported by this browser" and no breakdown is shown.
        if (app.UsageBytes is { } usage && app.QuotaBytes is { } quota)
        {
            __builder.OpenElement(308, "span");
            __builder.AddContent(309, BevToolsFmt.Bytes((long)usage));
            __builder.AddContent(310, " used of ");
            __builder.AddContent(311, BevToolsFmt.Bytes((long)quota));
            __builder.AddContent(312, " (");
            // A quota of zero or less shows 0 instead of dividing by it. The share is formatted
            // with "0.##" in the invariant culture, so 12.5 prints as "12.5" and 40 as "40".
            __builder.AddContent(313, (quota <= 0 ? 0 : usage / quota * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            __builder.AddContent(314, " %)");
            __builder.CloseElement();

            // The breakdown is drawn only when the details hold at least one entry.
            if (app.UsageDetails is { Count: > 0 } details)
            {
                __builder.OpenElement(315, "span");
                __builder.AddAttribute(316, "class", "bev-muted");
                __builder.AddMarkupContent(317, " · ");
                // Entries with a value of zero or less are dropped. For example, indexedDB 2048
                // and caches 0 list only indexedDB with its formatted size. If every value is
                // zero, the span holds only the separator.
                __builder.AddContent(318, string.Join(", ", details.Where(d => d.Value > 0).Select(d => $"{d.Key} {BevToolsFmt.Bytes((long)d.Value)}")));
                __builder.CloseElement();
            }
        }
        else
        {
            __builder.AddMarkupContent(319, "<span class=\"bev-muted\">not reported by this browser</span>");
        }

        __builder.OpenElement(320, "span");
        __builder.AddAttribute(321, "class", "bev-muted");
        __builder.AddMarkupContent(322, " · ");
        // The switch covers every value of a nullable bool: true, false and null each have their
        // own wording.
        __builder.AddContent(323, app.Persisted switch
        {
            true => "persistent: kept under storage pressure",
            false => "best effort: the browser may clear it under storage pressure",
            null => "persistence unknown",
        });
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(324, "\r\n        ");

        __builder.OpenElement(325, "strong");
        __builder.AddContent(326, "Cookies (");
        __builder.AddContent(327, app.Cookies.Length);
        __builder.AddContent(328, ")");
        __builder.CloseElement();
        __builder.AddContent(329, " ");
        __builder.AddMarkupContent(330, "<span class=\"bev-muted\">names and sizes; values are never read, and HttpOnly cookies (an authentication cookie) are invisible to the page</span>");
        // The cookie heading and note always appear. The table is drawn only when there is at
        // least one cookie, and it lists names and sizes only.
        if (app.Cookies.Length > 0)
        {
            __builder.OpenElement(331, "table");
            __builder.AddMarkupContent(332, "<thead><tr><th>Name</th><th class=\"bev-num\">Size</th></tr></thead>\r\n                ");
            __builder.OpenElement(333, "tbody");
            foreach (var cookie in app.Cookies)
            {
                __builder.OpenElement(334, "tr");
                __builder.OpenElement(335, "td");
                __builder.AddAttribute(336, "class", "bev-mono");
                __builder.AddContent(337, cookie.Name);
                __builder.CloseElement();
                __builder.OpenElement(338, "td");
                __builder.AddAttribute(339, "class", "bev-num");
                __builder.AddContent(340, cookie.Size);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(341, "strong");
        __builder.AddContent(342, "IndexedDB (");
        // A null IndexedDb array shows "–" in the heading, while an empty array shows "(0)". The
        // two cases stay distinguishable.
        __builder.AddContent(343, app.IndexedDb?.Length.ToString() ?? "–");
        __builder.AddContent(344, ")");
        __builder.CloseElement();
        __builder.AddContent(345, " ");
        __builder.AddMarkupContent(346, "<span class=\"bev-muted\">listed, not opened</span>");
        // Null draws the cannot-list note. An empty array draws no rows and no note.
        if (app.IndexedDb is null)
        {
            __builder.AddMarkupContent(347, "<div class=\"bev-muted\">This browser cannot list its databases.</div>");
        }
        else
        {
            foreach (var database in app.IndexedDb)
            {
                __builder.OpenElement(348, "div");
                __builder.OpenElement(349, "span");
                __builder.AddAttribute(350, "class", "bev-mono");
                __builder.AddContent(351, database.Name);
                __builder.CloseElement();
                __builder.AddContent(352, " ");
                __builder.OpenElement(353, "span");
                __builder.AddAttribute(354, "class", "bev-muted");
                __builder.AddContent(355, "version ");
                __builder.AddContent(356, database.Version);
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        __builder.OpenElement(357, "strong");
        __builder.AddContent(358, "Cache Storage (");
        // Cache Storage follows the same pattern: "–" for null, the array length otherwise.
        __builder.AddContent(359, app.Caches?.Length.ToString() ?? "–");
        __builder.AddContent(360, ")");
        __builder.CloseElement();
        // Null caches draw the HTTPS note below. An empty array draws nothing under the heading.
        if (app.Caches is { } caches)
        {
            foreach (var cache in caches)
            {
                __builder.OpenElement(361, "div");
                __builder.OpenElement(362, "span");
                __builder.AddAttribute(363, "class", "bev-mono");
                __builder.AddContent(364, cache.Name);
                __builder.CloseElement();
                __builder.AddContent(365, " ");
                __builder.OpenElement(366, "span");
                __builder.AddAttribute(367, "class", "bev-muted");
                __builder.AddContent(368, cache.Entries);
                __builder.AddContent(369, " request");
                // "s" is added for every count except 1: "0 requests", "1 request", "2 requests".
                __builder.AddContent(370, cache.Entries == 1 ? "" : "s");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        else
        {
            __builder.AddMarkupContent(371, "<div class=\"bev-muted\">Not available (a page that is not served over HTTPS or localhost has no Cache Storage).</div>");
        }

        __builder.OpenElement(372, "strong");
        __builder.AddContent(373, "Service workers (");
        __builder.AddContent(374, app.ServiceWorkers?.Length.ToString() ?? "–");
        __builder.AddContent(375, ")");
        __builder.CloseElement();
        __builder.AddContent(376, " ");
        __builder.OpenElement(377, "span");
        __builder.AddAttribute(378, "class", "bev-muted");
        // A null Controller gives the "not controlled" wording. Otherwise its value follows "this
        // page is controlled by ".
        __builder.AddContent(379, app.Controller is null ? "this page is not controlled by one" : "this page is controlled by " + app.Controller);
        __builder.CloseElement();
        if (app.ServiceWorkers is { } workers)
        {
            foreach (var worker in workers)
            {
                __builder.OpenElement(380, "div");
                __builder.OpenElement(381, "span");
                __builder.AddAttribute(382, "class", "bev-mono");
                __builder.AddContent(383, worker.Scope);
                __builder.CloseElement();
                __builder.AddMarkupContent(384, "\r\n                    ");
                __builder.OpenElement(385, "span");
                __builder.AddAttribute(386, "class", "bev-muted");
                // Without an active worker the line says "no active worker". Otherwise it joins
                // the state and the active worker as "active <state>: <worker>".
                __builder.AddContent(387, worker.Active is null ? "no active worker" : "active " + worker.ActiveState + ": " + worker.Active);
                __builder.CloseElement();
                // A waiting worker gets a warning chip whose tooltip explains why the old version
                // keeps running.
                if (worker.Waiting is not null)
                {
                    __builder.OpenElement(388, "span");
                    __builder.AddAttribute(389, "class", "bev-chip bev-warn");
                    __builder.AddAttribute(390, "title", "Installed and waiting: the page keeps running the old version until every tab of it closes, or the worker calls skipWaiting");
                    __builder.AddContent(391, "update waiting: ");
                    __builder.AddContent(392, worker.Waiting);
                    __builder.CloseElement();
                }
                // The installing chip is checked separately, so a registration can show both a
                // waiting chip and an installing chip.
                if (worker.Installing is not null)
                {
                    __builder.OpenElement(393, "span");
                    __builder.AddAttribute(394, "class", "bev-chip");
                    __builder.AddContent(395, "installing: ");
                    __builder.AddContent(396, worker.Installing);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
        }

        // Each error gets its own red chip after every section, whatever the sections above
        // showed.
        foreach (var error in app.Errors)
        {
            __builder.OpenElement(397, "div");
            __builder.AddAttribute(398, "class", "bev-chip bev-err");
            __builder.AddContent(399, error);
            __builder.CloseElement();
        }
    };

    /// <summary>
    /// Renders a key, size and preview table for one storage area, with one row per entry in list
    /// order.
    /// </summary>
    private RenderFragment StorageTable(IReadOnlyList<BevToolsStorageEntry> entries) => __builder =>
    {
        // An empty list draws only "empty" and returns before the table is opened, so no element
        // is left unclosed.
        if (entries.Count == 0)
        {
            __builder.AddMarkupContent(400, "<div class=\"bev-muted\">empty</div>");
            return;
        }

        __builder.OpenElement(401, "table");
        __builder.AddMarkupContent(402, "<thead><tr><th>Key</th><th class=\"bev-num\">Size</th><th>Preview</th></tr></thead>\r\n            ");
        __builder.OpenElement(403, "tbody");
        foreach (var entry in entries)
        {
            __builder.OpenElement(404, "tr");
            __builder.OpenElement(405, "td");
            __builder.AddAttribute(406, "class", "bev-mono");
            __builder.AddContent(407, entry.Key);
            __builder.CloseElement();
            __builder.OpenElement(408, "td");
            __builder.AddAttribute(409, "class", "bev-num");
            __builder.AddContent(410, entry.Size);
            __builder.CloseElement();
            __builder.OpenElement(411, "td");
            __builder.AddAttribute(412, "class", "bev-mono bev-truncate");
            __builder.AddAttribute(413, "style", "max-width:480px");
            // Redacted entries show a fixed marker instead of Preview, whatever Preview holds.
            __builder.AddContent(414, entry.Redacted ? "«redacted»" : entry.Preview);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    };
}
