/*
 * Renders the services panel as two panes: a filterable, virtualized table of registrations on the
 * left and details of the selected registration on the right. Every interaction (typing in the
 * filter, toggling framework services, clicking a row, a dependency or a consumer) changes state
 * and then calls OnParametersSet. That call rebuilds _rows, _findings and _componentConsumers,
 * which this method only reads. _selected drives the right pane, and when it is null an
 * empty-state hint shows instead. All data comes from Host.Graph and the session's tracked
 * components; nothing here resolves a service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools
{
    public partial class BevToolsServicesPanel
    {
        /// <summary>
        /// Each integer passed to the builder is a sequence number that Blazor's diff uses to match
        /// frames between renders, so each one must stay unique and fixed within this method. The
        /// row template and DependencyTree emit their frames into separate fragments.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "bev-split");

            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "bev-left");
            __builder.AddAttribute(4, "style", "flex-basis:50%");

            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "bev-toolbar");

            __builder.OpenElement(7, "input");
            __builder.AddAttribute(8, "type", "text");
            __builder.AddAttribute(9, "aria-label", "Filter services");
            __builder.AddAttribute(10, "placeholder", "Filter: type name, lifetime:scoped|singleton|transient");
            // The text is read from Ui under the "services" key rather than from a field of this
            // component, so the box shows whatever Ui holds for that key.
            __builder.AddAttribute(11, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Query));
            // The binder fires on every keystroke because it listens to oninput. OnQuery stores
            // the text, clears the selection and rebuilds the rows.
            __builder.AddAttribute(12, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, OnQuery, Query));
            // This tells the renderer that the handler updates "value", so its stored copy follows
            // what the user typed and the next diff does not reset the box while they type.
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement(); // input

            __builder.AddMarkupContent(13, "\r\n            ");
            __builder.OpenElement(14, "label");
            __builder.OpenElement(15, "input");
            __builder.AddAttribute(16, "type", "checkbox");
            __builder.AddAttribute(17, "checked", _showFramework);
            __builder.AddAttribute(18, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ChangeEventArgs>(this, 
                (ChangeEventArgs e) =>
                {
                    // The pattern matches only a boxed bool true, so a missing or non-bool value
                    // counts as unchecked. The recompute is needed because OnParametersSet filters
                    // on _showFramework; framework services also appear whenever the filter has
                    // text, whatever this box says.
                    _showFramework = e.Value is true;
                    OnParametersSet();
                }
            ));
            __builder.CloseElement(); // input
            __builder.AddContent(19, " framework");
            __builder.CloseElement(); // label

            __builder.AddMarkupContent(20, "\r\n            ");
            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "bev-muted bev-nowrap");
            // Shows the visible row count over Host.Graph?.Count, with 0 as the total when no
            // graph was captured. For example, "12 / 340" means 12 rows passed the filter,
            // framework toggle and shadowing checks.
            __builder.AddContent(23, _rows.Count);
            __builder.AddContent(24, " / ");
            __builder.AddContent(25, Host.Graph?.Count ?? 0);
            __builder.CloseElement(); // span

            __builder.CloseElement(); // div
            __builder.AddMarkupContent(26, "\r\n        ");

            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "bev-scroll");
            __builder.AddAttribute(29, "style", "overflow:auto");
            // With no graph, OnParametersSet returns early and _rows keeps its last value (empty
            // at first), so this branch explains the absence instead of drawing an empty table.
            if (Host.Graph is null)
            {
                __builder.OpenElement(30, "div");
                __builder.AddAttribute(31, "class", "bev-empty");
                // The message is picked by whether the session was attached at runtime or the
                // captured collection could not be read.
                __builder.AddContent(32, Host.Session.IsAttachedAtRuntime
                        ? "BevTools was attached at runtime (BitBevTools.Attach), after the container was built, so the service collection was not captured. Bit.BevTools.Loader keeps it from startup."
                        : "The service collection was not captured (AddBitBevToolsServices was called with a collection that could not be enumerated).");
                __builder.CloseElement(); // div
            }
            else
            {
                __builder.OpenElement(33, "table");
                __builder.AddMarkupContent(34, "<thead><tr><th>Service</th><th>Lifetime</th><th>Implementation</th><th class=\"bev-num\">Deps</th><th class=\"bev-num\">Used by</th></tr></thead>\r\n                    ");
                __builder.OpenElement(35, "tbody");
                // Virtualize renders only the rows in view and pads the rest with spacers. 23 is
                // the pixel height it assumes per row, and "tr" spacers keep the markup valid
                // inside tbody.
                __builder.OpenComponent<Virtualize<BevToolsServiceInfo>>(36);
                __builder.AddComponentParameter(37, "Items", _rows);
                __builder.AddComponentParameter(38, "ItemSize", 23f);
                __builder.AddComponentParameter(39, "SpacerElement", "tr");
                __builder.AddComponentParameter(40, "ChildContent", (RenderFragment<BevToolsServiceInfo>)((BevToolsServiceInfo s) => (__builder2) => {
                    __builder2.OpenElement(41, "tr");
                    // The selected row is marked by comparing it with _selected using ==. An
                    // unselected row keeps a trailing space in its class, which has no effect.
                    __builder2.AddAttribute(42, "class", "bev-row " + (_selected == s ? "bev-selected" : ""));
                    __builder2.AddAttribute(43, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, 
                    () =>
                    {
                        // Selecting a row recomputes the findings and the component consumers for
                        // it. The EventCallback then re-renders both panes.
                        _selected = s;
                        OnParametersSet();
                    }
                ));
                    __builder2.OpenElement(44, "td");
                    __builder2.AddAttribute(45, "class", "bev-mono bev-truncate");
                    __builder2.AddAttribute(46, "style", "max-width:260px");
                    // The cell is truncated at 260px, so the full type name is kept in the
                    // tooltip.
                    __builder2.AddAttribute(47, "title", s.ServiceType.FullName);
                    __builder2.AddContent(48, s.ServiceTypeName);
                    __builder2.AddContent(49, " ");
                    __builder2.AddContent(50, s.IsKeyed ? "🔑" : "");
                    __builder2.AddContent(51, " ");
                    __builder2.AddContent(52, s.IsShadowed ? "(overridden)" : "");
                    __builder2.CloseElement(); // td
                    __builder2.AddMarkupContent(53, "\r\n                                ");
                    __builder2.OpenElement(54, "td");
                    __builder2.OpenElement(55, "span");
                    // The chip class is built from the same formatted text as its label, so "bev-"
                    // plus that text picks the lifetime colour.
                    __builder2.AddAttribute(56, "class", "bev-chip bev-" + (BevToolsFmt.Lifetime(s.Lifetime)));
                    __builder2.AddContent(57, BevToolsFmt.Lifetime(s.Lifetime));
                    __builder2.CloseElement(); // span
                    __builder2.CloseElement(); // td
                    __builder2.AddMarkupContent(58, "\r\n                                ");
                    __builder2.OpenElement(59, "td");
                    __builder2.AddAttribute(60, "class", "bev-mono bev-truncate bev-muted");
                    __builder2.AddAttribute(61, "style", "max-width:220px");
                    __builder2.AddContent(62, s.ImplementationName);
                    __builder2.CloseElement(); // td
                    __builder2.AddMarkupContent(63, "\r\n                                ");
                    __builder2.OpenElement(64, "td");
                    __builder2.AddAttribute(65, "class", "bev-num");
                    // Deps counts direct constructor dependencies only; the transitive total
                    // appears as Transitive deps in the detail pane.
                    __builder2.AddContent(66, s.Dependencies.Count);
                    __builder2.CloseElement(); // td
                    __builder2.AddMarkupContent(67, "\r\n                                ");
                    __builder2.OpenElement(68, "td");
                    __builder2.AddAttribute(69, "class", "bev-num");
                    // Used by counts constructor consumers from the graph, not components that
                    // take the service through [Inject].
                    __builder2.AddContent(70, s.Consumers.Count);
                    __builder2.CloseElement(); // td
                    __builder2.CloseElement(); // tr
                }
                ));
                __builder.CloseComponent(); // Virtualize
                __builder.CloseElement(); // tbody
                __builder.CloseElement(); // table
            }
            __builder.CloseElement(); // div

            __builder.CloseElement(); // div
            __builder.AddMarkupContent(71, "\r\n    ");

            __builder.OpenElement(72, "div");
            __builder.AddAttribute(73, "class", "bev-right");
            // The pattern binds a non-null local s, which the lambdas below capture.
            if (_selected is { } s)
            {
                __builder.OpenElement(74, "div");
                __builder.AddAttribute(75, "class", "bev-section");
                __builder.OpenElement(76, "div");
                __builder.AddAttribute(77, "class", "bev-section-title bev-mono");
                __builder.AddContent(78, s.ServiceTypeName);
                __builder.CloseElement(); // div
                __builder.AddMarkupContent(79, "\r\n                ");
                __builder.OpenElement(80, "div");
                __builder.AddAttribute(81, "class", "bev-section-body");
                __builder.OpenElement(82, "dl");
                __builder.AddAttribute(83, "class", "bev-kv");
                __builder.AddMarkupContent(84, "<dt>Service type</dt>");
                __builder.OpenElement(85, "dd");
                __builder.AddAttribute(86, "class", "bev-mono");
                __builder.AddContent(87, s.ServiceType.FullName);
                __builder.CloseElement(); // dd
                __builder.AddMarkupContent(88, "\r\n                        ");
                __builder.AddMarkupContent(89, "<dt>Lifetime</dt>");
                __builder.OpenElement(90, "dd");
                __builder.OpenElement(91, "span");
                __builder.AddAttribute(92, "class", "bev-chip bev-" + (BevToolsFmt.Lifetime(s.Lifetime)));
                __builder.AddContent(93, BevToolsFmt.Lifetime(s.Lifetime));
                __builder.CloseElement(); // span
                __builder.CloseElement(); // dd
                __builder.AddMarkupContent(94, "\r\n                        ");
                __builder.AddMarkupContent(95, "<dt>Implementation</dt>");
                __builder.OpenElement(96, "dd");
                __builder.AddAttribute(97, "class", "bev-mono");
                // Falls back to ImplementationName when the registration has no
                // ImplementationType.
                __builder.AddContent(98, s.ImplementationType?.FullName ?? s.ImplementationName);
                __builder.CloseElement(); // dd
                __builder.AddMarkupContent(99, "\r\n                        ");
                __builder.AddMarkupContent(100, "<dt>Registration</dt>");
                __builder.OpenElement(101, "dd");
                __builder.AddContent(102, s.RegistrationKind);
                __builder.AddContent(103, " ");
                __builder.AddContent(104, s.IsKeyed ? "(keyed)" : "");
                __builder.AddContent(105, " ");
                __builder.AddContent(106, s.IsShadowed ? "— overridden by a later registration of the same type" : "");
                __builder.AddMarkupContent(107, " · #");
                // Index is the registration's position in the captured collection, which tells
                // apart several registrations of the same service type.
                __builder.AddContent(108, s.Index);
                __builder.AddContent(109, " in the collection");
                __builder.CloseElement(); // dd
                __builder.AddMarkupContent(110, "\r\n                        ");
                __builder.AddMarkupContent(111, "<dt>Transitive deps</dt>");
                __builder.OpenElement(112, "dd");
                __builder.AddContent(113, s.SubtreeSize);
                __builder.CloseElement(); // dd
                __builder.CloseElement(); // dl
                if (s.RegistrationKind != "Type")
                {
                    __builder.AddMarkupContent(114, "<div class=\"bev-muted\">Dependencies of factory/instance registrations cannot be inspected without executing them.</div>");
                }
                __builder.CloseElement(); // div
                __builder.CloseElement(); // div
                __builder.AddMarkupContent(115, "\r\n            ");
                __builder.OpenElement(116, "div");
                __builder.AddAttribute(117, "class", "bev-section");
                __builder.AddMarkupContent(118, "<div class=\"bev-section-title\">Dependency tree</div>\r\n                ");
                __builder.OpenElement(119, "div");
                __builder.AddAttribute(120, "class", "bev-section-body");
                // The hint appears only when both lists are empty. A service whose dependencies
                // are all unregistered gets no hint and lists them below instead.
                if (s.Dependencies.Count == 0 && s.UnresolvedDependencies.Count == 0)
                {
                    __builder.AddMarkupContent(121, "<div class=\"bev-muted\">No constructor dependencies.</div>");
                }
                // Starts the tree at depth 0 with a new visited set on each render. The set is
                // shared by every branch, so a service reached twice gets its own row but its
                // children expand only once. For A→B→A, A is marked at depth 0, B at depth 1, and
                // the repeat of A at depth 2 stops, which ends cycles. Calls with depth above 6
                // return at once, so at most seven indented levels show.
                __builder.AddContent(122, DependencyTree(s, 0, []));
                // Unresolved dependencies are plain names with no graph node, so they are shown as
                // text rather than as buttons.
                foreach (var missing in s.UnresolvedDependencies)
                {
                    __builder.OpenElement(123, "div");
                    __builder.AddAttribute(124, "class", "bev-mono bev-muted");
                    __builder.AddContent(125, "? ");
                    __builder.AddContent(126, missing);
                    __builder.AddContent(127, " ");
                    __builder.AddMarkupContent(128, "<span class=\"bev-chip bev-warn\">not registered</span>");
                    __builder.CloseElement(); // div
                }
                __builder.CloseElement(); // div
                __builder.CloseElement(); // div
                __builder.AddMarkupContent(129, "\r\n            ");
                __builder.OpenElement(130, "div");
                __builder.AddAttribute(131, "class", "bev-section");
                __builder.OpenElement(132, "div");
                __builder.AddAttribute(133, "class", "bev-section-title");
                __builder.AddContent(134, "Consumers (");
                // This count covers constructor consumers only; the [Inject] component consumers
                // listed further down are not included.
                __builder.AddContent(135, s.Consumers.Count);
                __builder.AddContent(136, ") ");
                __builder.AddMarkupContent(137, "<span class=\"bev-muted\" style=\"font-weight:normal\">constructor injection only</span>");
                __builder.CloseElement(); // div
                __builder.AddMarkupContent(138, "\r\n                ");
                __builder.OpenElement(139, "div");
                __builder.AddAttribute(140, "class", "bev-section-body");
                foreach (var consumer in s.Consumers)
                {
                    __builder.OpenElement(141, "div");
                    __builder.OpenElement(142, "button");
                    __builder.AddAttribute(143, "type", "button");
                    __builder.AddAttribute(144, "class", "bev-link bev-mono");
                    __builder.AddAttribute(145, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, 
                    () =>
                    {
                        // Each foreach iteration captures its own consumer, so every button
                        // selects the service it shows.
                        _selected = consumer;
                        OnParametersSet();
                    }
                    ));
                    __builder.AddContent(146, consumer.ServiceTypeName);
                    __builder.CloseElement(); // button
                    __builder.AddContent(147, " ");
                    __builder.OpenElement(148, "span");
                    __builder.AddAttribute(149, "class", "bev-chip bev-" + (BevToolsFmt.Lifetime(consumer.Lifetime)));
                    __builder.AddContent(150, BevToolsFmt.Lifetime(consumer.Lifetime));
                    __builder.CloseElement(); // span
                    __builder.CloseElement(); // div
                }
                // These are display names of live components outside BevTools whose type or base
                // types declare an [Inject] property of exactly this service type, deduplicated
                // and sorted. They are not graph nodes, so they are not clickable.
                foreach (var consumer in _componentConsumers)
                {
                    __builder.OpenElement(151, "div");
                    __builder.OpenElement(152, "span");
                    __builder.AddAttribute(153, "class", "bev-mono");
                    __builder.AddContent(154, consumer);
                    __builder.CloseElement(); // span
                    __builder.AddContent(155, " ");
                    __builder.AddMarkupContent(156, "<span class=\"bev-chip\">component [Inject]</span>");
                    __builder.CloseElement(); // div
                }
                __builder.CloseElement(); // div
                __builder.CloseElement(); // div
                // _findings keeps diagnostics whose title or evidence contains the short type
                // name, compared ordinally. For example, a selected "Cache" also matches a finding
                // about "CacheOptions".
                if (_findings.Count > 0)
                {
                    __builder.OpenElement(157, "div");
                    __builder.AddAttribute(158, "class", "bev-section");
                    __builder.AddMarkupContent(159, "<div class=\"bev-section-title\">Findings</div>\r\n                    ");
                    __builder.OpenElement(160, "div");
                    __builder.AddAttribute(161, "class", "bev-section-body");
                    foreach (var diag in _findings)
                    {
                        __builder.OpenElement(162, "div");
                        __builder.AddAttribute(163, "class", "bev-diag");
                        __builder.OpenElement(164, "div");
                        __builder.AddAttribute(165, "class", "bev-diag-title");
                        __builder.OpenElement(166, "span");
                        // The dot class is the lowercased severity name; for example, a value
                        // named Warning gives "bev-warning".
                        __builder.AddAttribute(167, "class", "bev-sev-dot bev-" + diag.Severity.ToString().ToLowerInvariant());
                        __builder.CloseElement(); // span
                        __builder.AddContent(168, diag.Title);
                        __builder.CloseElement(); // div
                        __builder.OpenElement(169, "div");
                        __builder.AddAttribute(170, "class", "bev-diag-evidence");
                        __builder.AddContent(171, diag.Evidence);
                        __builder.CloseElement(); // div
                        __builder.OpenElement(172, "div");
                        __builder.AddAttribute(173, "class", "bev-diag-suggestion");
                        __builder.AddContent(174, diag.Suggestion);
                        __builder.CloseElement(); // div
                        __builder.CloseElement(); // div
                    }
                    __builder.CloseElement(); // div
                    __builder.CloseElement(); // div
                }
            }
            else
            {
                // Shown when nothing is selected. Typing a filter that equals one service name
                // exactly selects it without a click.
                __builder.AddMarkupContent(175, "<div class=\"bev-empty\">Select a service to see its dependency tree, consumers and lifetime findings (captive dependencies, cycles).</div>");
            }
            __builder.CloseElement(); // div
            __builder.CloseElement(); // div
        }
    }
}
