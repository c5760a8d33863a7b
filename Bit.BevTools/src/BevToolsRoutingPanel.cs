/*
 * A Blazor tab that shows routing diagnostics for the inspected app: the current route, the
 * authentication state, the navigation guards, recent navigations with their render cost, and a
 * filterable route table. OnParametersSet reads everything it needs from Session into fields: the
 * routing snapshot, the timeline, the guards, the per-navigation cost and the authentication
 * snapshot. It then applies the filter, and BuildRenderTree only reads those fields. The filter
 * text lives in Ui under the "routing" key, so OnQuery writes it there and refilters at once.
 * Render cost comes from parent links between events when the timeline has them; otherwise each
 * render is counted against the navigation before it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Linq;

namespace Bit.BevTools;

/// <summary>
/// The routing panel: the current route with its authorization requirements, the
/// authentication state, and the navigation timeline.
/// </summary>
public class BevToolsRoutingPanel : BevToolsTab
{
    /// <summary>
    /// Starts as an empty snapshot, with an empty route, no routes and no assemblies, so the field
    /// is never null.
    /// </summary>
    BevToolsRoutingSnapshot _snapshot = new(new(null, null, null, null, null, false, [], [], null, ""), [], [], "");
    /// <summary>
    /// The subset of _snapshot.Routes that passes the current filter. Filter rebuilds it, and the
    /// route table and the "n / total" count read it.
    /// </summary>
    List<BevToolsRouteEntry> _visibleRoutes = [];
    /// <summary>
    /// At most 25 navigation events, taken from the end of the timeline and reversed, so the last
    /// one recorded comes first.
    /// </summary>
    BevToolsEvent[] _navigations = [];
    IReadOnlyList<BevToolsNavigationGuard> _guards = [];
    /// <summary>
    /// Keyed by navigation event id: the number of renders counted for that navigation and their
    /// summed duration. A navigation with no key shows dashes in the history table.
    /// </summary>
    Dictionary<long, (int Renders, double DurationMs)> _cost = [];
    /// <summary>
    /// Null when no state entry has an authentication provider, and then the whole Authentication
    /// section is left out.
    /// </summary>
    BevToolsAuthenticationSnapshot? _authentication;
    /// <summary>
    /// Tooltip for the Renders and Render time headers. NavigationCost sets it as a side effect, so
    /// it must run before the tree is built.
    /// </summary>
    string _costMeaning = "";

    // Render events lack a parent when AspNetCore does not propagate the navigation context, so the
    // per-navigation figure reads "the renders after this one until the next", which is not the same
    // thing: a click repaint after a navigation is counted against that navigation.
    Dictionary<long, (int Renders, double DurationMs)> NavigationCost(BevToolsEvent[] timeline)
    {
        // Each call builds a fresh dictionary, so navigations that leave the timeline also drop
        // out of the cost.
        var result = new Dictionary<long, (int Renders, double DurationMs)>();

        // No render events means nothing to count. The dictionary comes back empty and
        // _costMeaning keeps whatever value it had before.
        if (!Session.Options.RecordRenderEvents || timeline.Length == 0)
        {
            return result;
        }

        // Ids of every navigation in this timeline, so the parent check below is a set lookup. A
        // render whose parent is another kind of event, or has fallen out of the timeline, is
        // ignored.
        var navigations = timeline.Where(e => e.Kind == BevToolsEventKind.Navigation)
            .Select(e => e.Id).ToHashSet();

        foreach (var e in timeline)
        {
            if (e.Kind is BevToolsEventKind.Render && e.ParentEventId is { } parent && navigations.Contains(parent))
            {
                // GetValueOrDefault gives (0, 0) for the first render of a navigation, and a
                // render with no duration adds 0 ms.
                var (renders, duration) = result.GetValueOrDefault(parent);
                result[parent] = (renders + 1, duration + (e.DurationMs ?? 0));
            }
        }

        // The exact attribution wins as soon as any render named a navigation as its parent.
        // Navigations that no render named get no entry here, unlike in the fallback below.
        if (result.Count > 0)
        {
            _costMeaning = "The renders each navigation caused (later clicks and timers on the page are not counted)";
            return result;
        }

        _costMeaning = "The renders from each navigation until the next one: this runtime does not say which renders a navigation caused";

        // Fallback: walk the timeline in order and keep one open navigation with running totals.
        // For example, Nav A, Render 5 ms, Render 3 ms, Nav B, Render 2 ms gives A = (2, 8 ms) and
        // B = (1, 2 ms).
        long? current = null;
        var renderCount = 0;
        double renderTime = 0;

        foreach (var e in timeline)
        {
            if (e.Kind == BevToolsEventKind.Navigation)
            {
                // A new navigation closes the previous one's tally before the counters reset, so
                // every navigation gets an entry, even one with zero renders.
                if (current is { } previous)
                {
                    result[previous] = (renderCount, renderTime);
                }

                current = e.Id;
                renderCount = 0;
                renderTime = 0;
            }
            else if (e.Kind is BevToolsEventKind.Render)
            {
                // Renders that come before the first navigation in the timeline belong to no
                // navigation and are dropped.
                if (current != null)
                {
                    renderCount++;
                    renderTime += e.DurationMs ?? 0;
                }
            }
        }

        // The last navigation has no successor to close it, so its tally is written here. It holds
        // every render up to the end of the timeline.
        if (current is { } last)
        {
            result[last] = (renderCount, renderTime);
        }

        return result;
    }

    /// <summary>
    /// Read from Ui on each access rather than cached, so the value shown in the input and the
    /// filter always agree.
    /// </summary>
    string Query => Ui.GetQuery("routing");

    /// <summary>
    /// The order matters. Filter reads _snapshot.Routes, so it runs after Read. NavigationCost sets
    /// _costMeaning, so it must run before the render that shows the tooltip.
    /// </summary>
    protected override void OnParametersSet()
    {
        _snapshot = BevToolsRoutingReader.Read(Session);

        var timeline = Session.Timeline.Snapshot();
        // The first 25 after Reverse are the 25 at the end of the timeline's order. These are the
        // rows of the history table.
        _navigations = timeline.Where(e => e.Kind == BevToolsEventKind.Navigation)
            .Reverse().Take(25).ToArray();

        _guards = BevToolsNavigationGuards.Read(Session);
        _cost = NavigationCost(timeline);

        // Takes the first state entry whose provider is the authentication provider. The "as" cast
        // gives null if its snapshot is of another type, and so does a missing entry.
        _authentication = Session.State.Entries
            .FirstOrDefault(e => e.Provider is BevToolsAuthenticationStateProvider)
            ?.Provider.GetSnapshot() as BevToolsAuthenticationSnapshot;

        Filter();
    }

    /// <summary>
    /// Filter recomputes _visibleRoutes from the current query and snapshot. It is called both
    /// after a fresh snapshot and after each keystroke.
    /// </summary>
    void Filter()
    {
        var filter = BevToolsQueryFilter.Parse(Query);

        // With no filter text, every route passes. Otherwise the text is matched against the
        // joined templates, the page type, the joined authorization entries, the render mode and
        // the layout, with null values passed as "".
        _visibleRoutes = _snapshot.Routes
            .Where(r => !filter.HasText || filter.MatchesText(
                string.Join(" ", r.Templates), r.PageType, string.Join(" ", r.Authorization),
                r.RenderMode ?? "", r.Layout ?? "")).ToList();
    }

    /// <summary>
    /// Input events re-render the component but do not run OnParametersSet. That is why the new
    /// query is stored first and the visible routes are refiltered right here.
    /// </summary>
    void OnQuery(string value)
    {
        Ui.SetQuery("routing", value);
        Filter();
    }

    /// <summary>
    /// The sequence numbers are fixed literals that grow with position in the source. The renderer
    /// diffs frames by them, so a new element needs its own unused number, not a computed one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Toolbar: the route filter and the match count.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-toolbar");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "text");
        builder.AddAttribute(4, "aria-label", "Filter routes");
        builder.AddAttribute(5, "placeholder", "Filter routes (template, page, policy)…");
        // The input shows the stored query. The oninput binder routes each keystroke through
        // OnQuery.
        builder.AddAttribute(6, "value", BindConverter.FormatValue(Query));
        builder.AddAttribute(7, "oninput", EventCallback.Factory.CreateBinder(this,
            RuntimeHelpers.CreateInferredBindSetter<string>(OnQuery, Query), Query));
        // SetUpdatesAttributeName tells the renderer that this event changes "value". The DOM
        // value is then kept in step with what the user typed, and not overwritten by a stale
        // render.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n    ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "bev-muted bev-nowrap");
        // The count reads visible over total, for example "3 / 12 routes" when the filter keeps 3
        // of 12 routes.
        builder.AddContent(11, _visibleRoutes.Count);
        builder.AddContent(12, " / ");
        builder.AddContent(13, _snapshot.Routes.Count);
        builder.AddContent(14, " routes");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "bev-scroll");
        builder.AddAttribute(18, "style", "flex:1");

        // Current route.
        var route = _snapshot.Current;
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "bev-section");
        builder.AddMarkupContent(21, "<div class=\"bev-section-title\">Current route</div>\r\n        ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "bev-section-body");
        builder.OpenElement(24, "dl");
        builder.AddAttribute(25, "class", "bev-kv");
        builder.AddMarkupContent(26, "<dt>URI</dt>");
        builder.OpenElement(27, "dd");
        builder.AddAttribute(28, "class", "bev-mono");
        // Falls back to "unknown" when the snapshot has no URI, as in the initial empty snapshot.
        builder.AddContent(29, route.Uri ?? "unknown");
        builder.CloseElement();

        // The Page, Template and Layout rows exist only when a page type is known. The Source row
        // below is always shown.
        if (route.PageType != null)
        {
            builder.AddMarkupContent(30, "<dt>Page</dt>\r\n                    ");
            builder.OpenElement(31, "dd");

            // With a live instance id, the page name becomes a link that selects that component in
            // the host. Without one it is plain text.
            if (route.PageInstanceId is { } pageId)
            {
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "class", "bev-link bev-mono");
                // The lambda captures pageId from the pattern above, so the click selects the
                // instance shown at render time.
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectComponent(pageId)));
                builder.AddContent(36, route.PageDisplayName);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "bev-mono");
                builder.AddContent(39, route.PageDisplayName);
                builder.CloseElement();
            }

            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "bev-muted bev-mono");
            builder.AddContent(42, route.PageType);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n                    ");
            builder.AddMarkupContent(44, "<dt>Template</dt>\r\n                    ");
            builder.OpenElement(45, "dd");
            builder.AddAttribute(46, "class", "bev-mono");
            builder.AddContent(47, route.Template ?? "unknown");

            // Marks a template that the snapshot inferred rather than read from the route data, as
            // the inline note explains.
            if (route.TemplateInferred)
            {
                builder.AddMarkupContent(48, "<span class=\"bev-muted\">(inferred: the page's only @page, since this RouteData carries no template)</span>");
            }

            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n                    ");
            builder.AddMarkupContent(50, "<dt>Layout</dt>");
            builder.OpenElement(51, "dd");
            builder.AddAttribute(52, "class", "bev-mono");
            builder.AddContent(53, route.Layout ?? "none");
            builder.CloseElement();
        }

        builder.AddMarkupContent(54, "<dt>Source</dt>");
        builder.OpenElement(55, "dd");
        builder.AddAttribute(56, "class", "bev-muted");
        builder.AddContent(57, route.Source);
        builder.CloseElement();
        builder.CloseElement();

        // Route values and the query string each get a heading and a key/value table only when
        // they have at least one pair.
        if (route.RouteValues.Count > 0)
        {
            builder.AddMarkupContent(58, "<strong>Route values</strong>");
            builder.AddContent(59, Pairs(route.RouteValues));
        }

        if (route.Query.Count > 0)
        {
            builder.AddMarkupContent(60, "<strong>Query string</strong>");
            builder.AddContent(61, Pairs(route.Query));
        }

        builder.CloseElement();
        builder.CloseElement();

        // Authentication.
        if (_authentication is { } authentication)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "bev-section");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "bev-section-title");
            builder.AddContent(66, "Authentication ");
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "type", "button");
            builder.AddAttribute(69, "class", "bev-link");
            builder.AddAttribute(70, "style", "margin-left:auto;font-weight:normal");
            // The link switches the host to the "state" panel with "Authentication" passed along,
            // where the claims are listed.
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.ShowPanel("state", "Authentication")));
            builder.AddMarkupContent(72, "State ↗");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(73, "\r\n            ");
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "bev-section-body");
            builder.OpenElement(76, "dl");
            builder.AddAttribute(77, "class", "bev-kv");
            builder.AddMarkupContent(78, "<dt>User</dt>");
            builder.OpenElement(79, "dd");
            // When authenticated, the name goes through Session.Inspector.Describe, its Display
            // text is used, and the authentication type is appended in parentheses. Otherwise the
            // user reads "anonymous".
            builder.AddContent(80, authentication.IsAuthenticated
                ? Session.Inspector.Describe("Name", authentication.Name, "", null).Display + " (" + authentication.AuthenticationType + ")"
                : "anonymous");
            builder.CloseElement();

            if (authentication.IsAuthenticated)
            {
                builder.AddMarkupContent(81, "<dt>Roles</dt>");
                builder.OpenElement(82, "dd");
                // Each role is passed through Describe in the same way as the name. An empty role
                // list reads "none".
                builder.AddContent(83, authentication.Roles.Count == 0
                    ? "none"
                    : string.Join(", ", authentication.Roles.Select(r => Session.Inspector.Describe("Role", r, "", null).Display)));
                builder.CloseElement();
                builder.AddMarkupContent(84, "\r\n                        ");
                builder.AddMarkupContent(85, "<dt>Claims</dt>");
                builder.OpenElement(86, "dd");
                // Only the claim count appears here; the claims themselves are listed in the State
                // panel.
                builder.AddContent(87, authentication.Claims.Count);
                builder.AddContent(88, " ");
                builder.AddMarkupContent(89, "<span class=\"bev-muted\">(listed in the State panel, with the change history)</span>");
                builder.CloseElement();
            }

            // The error row depends only on Error being set, so it also appears for an anonymous
            // user.
            if (authentication.Error != null)
            {
                builder.AddMarkupContent(90, "<dt>Error</dt>");
                builder.OpenElement(91, "dd");
                builder.AddAttribute(92, "class", "bev-err");
                builder.AddContent(93, authentication.Error);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Navigation guards.
        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "bev-section");
        builder.AddMarkupContent(96, "<div class=\"bev-section-title\">Navigation guards <span class=\"bev-muted\" style=\"font-weight:normal\">what can stop or confirm a navigation before it happens</span></div>\r\n        ");
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "bev-section-body");

        // There are three cases. If the framework exposes no handlers, a notice is shown. If it
        // exposes them but none are registered, the text says every navigation proceeds. Otherwise
        // there is one table row per guard.
        if (!BevToolsNavigationGuards.IsAvailable)
        {
            builder.AddMarkupContent(99, "<div class=\"bev-muted\">This framework version does not expose its LocationChanging handlers.</div>");
        }
        else if (_guards.Count == 0)
        {
            builder.AddMarkupContent(100, "<div class=\"bev-muted\">None: no NavigationLock and no LocationChanging handler, so every navigation proceeds.</div>");
        }
        else
        {
            builder.OpenElement(101, "table");
            builder.AddMarkupContent(102, "<thead><tr><th>Guard</th><th>On</th><th>What it does</th></tr></thead>\r\n                    ");
            builder.OpenElement(103, "tbody");

            foreach (var guard in _guards)
            {
                builder.OpenElement(104, "tr");
                builder.OpenElement(105, "td");
                builder.AddContent(106, guard.Kind);
                builder.CloseElement();
                builder.AddMarkupContent(107, "\r\n                                ");
                builder.OpenElement(108, "td");
                builder.AddAttribute(109, "class", "bev-mono");

                // The owner becomes a link to its component only when its instance id is known.
                // Otherwise a muted "?" stands in.
                if (guard.OwnerInstanceId is { } owner)
                {
                    builder.OpenElement(110, "button");
                    builder.AddAttribute(111, "type", "button");
                    builder.AddAttribute(112, "class", "bev-link bev-mono");
                    // Each foreach iteration has its own owner variable, so each row's link
                    // selects its own component.
                    builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectComponent(owner)));
                    builder.AddContent(114, guard.OwnerName);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(115, "<span class=\"bev-muted\">?</span>");
                }

                builder.CloseElement();
                builder.AddMarkupContent(116, "\r\n                                ");
                builder.OpenElement(117, "td");
                builder.AddContent(118, guard.Description);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(119, "\r\n    ");

        // Navigation history.
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "bev-section");
        builder.AddMarkupContent(122, "<div class=\"bev-section-title\">Navigation history <span class=\"bev-muted\" style=\"font-weight:normal\">newest first, from the timeline; renders counted until the next navigation</span></div>\r\n        ");
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "bev-section-body");

        if (_navigations.Length == 0)
        {
            builder.AddMarkupContent(125, "<div class=\"bev-muted\">No navigation recorded yet.</div>");
        }
        else
        {
            builder.OpenElement(126, "table");
            builder.OpenElement(127, "thead");
            builder.OpenElement(128, "tr");
            builder.AddMarkupContent(129, "<th>Time</th>");
            builder.AddMarkupContent(130, "<th>Navigation</th>");
            builder.AddMarkupContent(131, "<th class=\"bev-num\">Duration</th>");
            builder.OpenElement(132, "th");
            builder.AddAttribute(133, "class", "bev-num");
            // Both cost headers carry _costMeaning, which tells the reader whether the counts are
            // exact or counted up to the next navigation.
            builder.AddAttribute(134, "title", _costMeaning);
            builder.AddContent(135, "Renders");
            builder.CloseElement();
            builder.OpenElement(136, "th");
            builder.AddAttribute(137, "class", "bev-num");
            builder.AddAttribute(138, "title", _costMeaning);
            builder.AddContent(139, "Render time");
            builder.CloseElement();
            builder.AddMarkupContent(140, "<th>How</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(141, "\r\n                    ");
            builder.OpenElement(142, "tbody");

            foreach (var navigation in _navigations)
            {
                builder.OpenElement(143, "tr");
                builder.AddAttribute(144, "class", "bev-row");
                // Clicking anywhere in a row selects that navigation event in the host.
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(navigation.Id)));
                builder.OpenElement(146, "td");
                builder.AddAttribute(147, "class", "bev-mono");
                builder.AddContent(148, BevToolsFmt.Time(navigation.Timestamp));
                builder.CloseElement();
                builder.AddMarkupContent(149, "\r\n                                ");
                builder.OpenElement(150, "td");
                builder.AddAttribute(151, "class", "bev-mono bev-truncate");
                builder.AddAttribute(152, "style", "max-width:420px");
                builder.AddAttribute(153, "title", navigation.Title);
                builder.AddContent(154, navigation.Title);
                builder.CloseElement();
                builder.AddMarkupContent(155, "\r\n                                ");
                builder.OpenElement(156, "td");
                builder.AddAttribute(157, "class", "bev-num");
                // Duration is the navigation event's own duration. It is separate from the render
                // time in the cost columns.
                builder.AddContent(158, BevToolsFmt.Ms(navigation.DurationMs));
                builder.CloseElement();

                // A miss means NavigationCost made no entry for this navigation. That happens when
                // render events are not recorded, or when the exact attribution found no render
                // naming it as parent.
                if (_cost.TryGetValue(navigation.Id, out var cost))
                {
                    builder.OpenElement(159, "td");
                    builder.AddAttribute(160, "class", "bev-num");
                    builder.AddContent(161, cost.Renders);
                    builder.CloseElement();
                    builder.AddMarkupContent(162, "\r\n                                    ");
                    builder.OpenElement(163, "td");
                    builder.AddAttribute(164, "class", "bev-num");
                    builder.AddContent(165, BevToolsFmt.Ms(cost.DurationMs));
                    builder.CloseElement();
                }
                else
                {
                    // Both cells are dashes, so the row keeps the same column count as rows that
                    // have a cost.
                    builder.AddMarkupContent(166, "<td class=\"bev-num bev-muted\" title=\"Render events are not recorded (RecordRenderEvents is off), or fell out of the timeline\">–</td>\r\n                                    ");
                    builder.AddMarkupContent(167, "<td class=\"bev-num bev-muted\">–</td>");
                }

                builder.OpenElement(168, "td");
                builder.AddAttribute(169, "class", "bev-muted");
                builder.AddContent(170, navigation.Detail);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(171, "\r\n    ");

        // Route table.
        builder.OpenElement(172, "div");
        builder.AddAttribute(173, "class", "bev-section");
        builder.OpenElement(174, "div");
        builder.AddAttribute(175, "class", "bev-section-title");
        builder.AddContent(176, "Route table ");
        builder.OpenElement(177, "span");
        builder.AddAttribute(178, "class", "bev-muted");
        builder.AddAttribute(179, "style", "font-weight:normal");
        builder.AddContent(180, _snapshot.RoutesSource);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(181, "\r\n        ");
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "bev-section-body");

        // When nothing is visible, the message tells an empty route table apart from a filter that
        // excluded every route.
        if (_visibleRoutes.Count == 0)
        {
            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "bev-muted");
            builder.AddContent(186, _snapshot.Routes.Count == 0 ? "No routable page found." : "No route matches the filter.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(187, "table");
            builder.AddMarkupContent(188, "<thead><tr><th>Template</th><th>Page</th><th>Authorization</th><th>Render mode</th><th>Layout</th></tr></thead>\r\n                    ");
            builder.OpenElement(189, "tbody");

            foreach (var entry in _visibleRoutes)
            {
                builder.OpenElement(190, "tr");
                // Rows whose page type equals the current route's page type are highlighted as the
                // current route.
                builder.AddAttribute(191, "class", entry.PageType == route.PageType ? "bev-selected" : "");
                // The row tooltip gives the page type and the assembly it came from.
                builder.AddAttribute(192, "title", entry.PageType + " (" + entry.Assembly + ")");
                builder.OpenElement(193, "td");
                builder.AddAttribute(194, "class", "bev-mono");
                builder.AddContent(195, string.Join(" · ", entry.Templates));
                builder.CloseElement();
                builder.AddMarkupContent(196, "\r\n                                ");
                builder.OpenElement(197, "td");
                builder.AddAttribute(198, "class", "bev-mono");
                builder.AddContent(199, entry.PageDisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(200, "\r\n                                ");
                builder.OpenElement(201, "td");

                // Each authorization entry becomes a warning chip. An AllowAnonymous chip follows
                // when the entry allows anonymous access, so both can appear together.
                foreach (var policy in entry.Authorization)
                {
                    builder.OpenElement(202, "span");
                    builder.AddAttribute(203, "class", "bev-chip bev-warn");
                    builder.AddContent(204, policy);
                    builder.CloseElement();
                }

                if (entry.AllowAnonymous)
                {
                    builder.AddMarkupContent(205, "<span class=\"bev-chip\">AllowAnonymous</span>");
                }

                builder.CloseElement();
                builder.AddMarkupContent(206, "\r\n                                ");
                builder.OpenElement(207, "td");

                // The render-mode cell stays empty when the route has no render mode.
                if (entry.RenderMode != null)
                {
                    builder.OpenElement(208, "span");
                    builder.AddAttribute(209, "class", "bev-chip");
                    builder.AddContent(210, entry.RenderMode);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(211, "\r\n                                ");
                builder.OpenElement(212, "td");
                builder.AddAttribute(213, "class", "bev-mono bev-muted");
                // The layout is added as is, so a route without a layout leaves the cell empty.
                builder.AddContent(214, entry.Layout);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // The assembly list is shown only when the snapshot names at least one assembly.
        if (_snapshot.RouteAssemblies.Count > 0)
        {
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "bev-muted");
            builder.AddAttribute(217, "style", "margin-top:4px");
            builder.AddContent(218, "Assemblies: ");
            builder.OpenElement(219, "span");
            builder.AddAttribute(220, "class", "bev-mono");
            builder.AddContent(221, string.Join(", ", _snapshot.RouteAssemblies));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Pairs returns a fragment that builds a two-column key/value table. Added through AddContent,
    /// the fragment renders as its own region, so its sequence numbers start fresh and do not clash
    /// with the caller's. Because it is static, the fragment captures only the list it is given.
    /// </summary>
    static RenderFragment Pairs(IReadOnlyList<KeyValuePair<string, string>> pairs) => builder =>
    {
        builder.OpenElement(222, "table");
        builder.OpenElement(223, "tbody");

        foreach (var (key, value) in pairs)
        {
            builder.OpenElement(224, "tr");
            builder.OpenElement(225, "td");
            builder.AddAttribute(226, "class", "bev-mono");
            builder.AddContent(227, key);
            builder.CloseElement();
            builder.OpenElement(228, "td");
            builder.AddAttribute(229, "class", "bev-mono");
            builder.AddContent(230, value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    };
}
