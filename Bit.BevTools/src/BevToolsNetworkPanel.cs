/*
 * Renders a Blazor panel over the session's captured HTTP requests: a filter box and toolbar, then
 * either a virtualized table of requests or a table of per-endpoint summaries, and a details pane
 * for the selected request. OnParametersSet snapshots Session.Http, applies the parsed filter
 * query, and builds the sorted _rows or _endpoints list for the mode View.ByEndpoint selects, plus
 * the selected record and its duplicate count. BuildRenderTree and its helpers only read those
 * fields. The query, sort, clear and endpoint handlers first change the shared Ui or View state
 * and then call OnParametersSet, so the fields are current before the next render. When the
 * "network-view" query is "ws", the WebSocket traffic component replaces the whole panel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace Bit.BevTools;

/// <summary>The Network tab: captured HTTP requests, one row per request or one row per endpoint, and the selected request's details.</summary>
public class BevToolsNetworkPanel : BevToolsTab
{
    /// <summary>
    /// Unfiltered snapshot of every captured record, refreshed in OnParametersSet. It backs the
    /// total count, the empty-state check, the check on the opened endpoint and the duplicate
    /// count.
    /// </summary>
    private BevToolsHttpRecord[] _all = Array.Empty<BevToolsHttpRecord>();
    /// <summary>
    /// Filtered, endpoint-narrowed and sorted records for the request table. It is reset to an
    /// empty list in endpoint mode, so only one of _rows and _endpoints holds data at a time.
    /// </summary>
    private List<BevToolsHttpRecord> _rows = new();
    /// <summary>
    /// Sorted per-endpoint summaries of the filtered records. It is reset to an empty list in
    /// request mode.
    /// </summary>
    private List<BevToolsHttpEndpointSummary> _endpoints = new();
    /// <summary>
    /// Number of records that pass the filter before any endpoint narrowing. It is shown only in
    /// the endpoint-mode toolbar text.
    /// </summary>
    private int _filtered;
    private BevToolsHttpRecord? _selected;
    /// <summary>
    /// Number of records in _all that share the selected record's Signature, the selected record
    /// included. A value of 1 means no other record matches, which is why the details pane warns
    /// only above 1.
    /// </summary>
    private int _duplicates;

    private string Query => Ui.GetQuery("network");

    /// <summary>
    /// Sort keys and directions, the endpoint-mode flag and the opened endpoint all live on this
    /// shared object, and the handlers below change it in place.
    /// </summary>
    private BevToolsNetworkView View => Ui.Network;

    /// <summary>
    /// Switches to the WebSocket view by setting the "network-view" query, which BuildRenderTree
    /// checks before anything else. The request lists are not recomputed here because that view
    /// does not read them.
    /// </summary>
    private void ShowTraffic()
    {
        Ui.SetQuery("network-view", "ws");
        Ui.Touch();
        Host.RefreshView();
    }

    /// <summary>
    /// Rebuilds all derived state from scratch; the handlers call it directly after changing state.
    /// The order matters. The snapshot is taken first, then the filter is applied. A stale opened
    /// endpoint is dropped before it is used, and only then is the list for the current mode built.
    /// Last come the selection and its duplicate count, which are taken from the unfiltered data.
    /// </summary>
    protected override void OnParametersSet()
    {
        _all = Session.Http.Snapshot();
        // A null token means the query does not contain that token, and Matches then skips that
        // test.
        var filter = BevToolsQueryFilter.Parse(Query);
        string? status = filter.Token("status");
        string? method = filter.Token("method");
        string? trace = filter.Token("trace");
        var matching = _all.Where(r => Matches(r, filter, method, trace, status)).ToList();
        _filtered = matching.Count;

        // The opened endpoint is checked against all captured records, not the filtered ones. A
        // filter that happens to hide every request of the endpoint keeps it open, while a Clear
        // or a buffer that no longer holds it closes it.
        string? shown = View.Endpoint;
        if (shown != null && !_all.Any(r => r.EndpointTemplate == shown))
            View.Endpoint = null;

        if (View.ByEndpoint)
        {
            // Missing durations and sizes are mapped to -1, so they sort before every real value
            // when ascending and after them when descending. An unknown key falls back to sorting
            // by request count.
            bool ascending = View.Endpoints.Ascending;
            var summaries = BevToolsHttpEndpoints.Summarize(matching);
            var ordered = View.Endpoints.Key switch
            {
                "endpoint" => Ordered(summaries, e => e.Endpoint, ascending),
                "requests" => Ordered(summaries, e => e.Requests, ascending),
                "failed" => Ordered(summaries, e => e.Failed, ascending),
                "p50" => Ordered(summaries, e => e.P50Ms ?? -1d, ascending),
                "p95" => Ordered(summaries, e => e.P95Ms ?? -1d, ascending),
                "max" => Ordered(summaries, e => e.MaxMs ?? -1d, ascending),
                "bytes" => Ordered(summaries, e => e.ResponseBytes ?? -1L, ascending),
                "last" => Ordered(summaries, e => e.LastAt, ascending),
                _ => Ordered(summaries, e => e.Requests, ascending)
            };
            // The ordinal tie-break on the endpoint text gives rows with equal sort values a fixed
            // order, so rows do not jump around between refreshes.
            _endpoints = ordered.ThenBy(e => e.Endpoint, StringComparer.Ordinal).ToList();
            _rows = new List<BevToolsHttpRecord>();
        }
        else
        {
            string? endpoint = View.Endpoint;
            // With no endpoint opened, every filtered record is listed; otherwise only the records
            // whose EndpointTemplate equals the opened endpoint exactly are listed.
            IEnumerable<BevToolsHttpRecord> rows = endpoint == null ? matching : matching.Where(r => r.EndpointTemplate == endpoint);
            bool ascending = View.Requests.Ascending;
            // The "time" key the table header sends has no case here, so it falls to the default
            // and sorts by Id. Missing durations and sizes become -1, as in the endpoint branch.
            var ordered = View.Requests.Key switch
            {
                "method" => Ordered(rows, r => r.Method, ascending),
                "url" => Ordered(rows, r => r.Url, ascending),
                "status" => Ordered(rows, StatusSortKey, ascending),
                "duration" => Ordered(rows, r => r.DurationMs ?? -1d, ascending),
                "size" => Ordered(rows, r => r.ResponseBytes ?? -1L, ascending),
                _ => Ordered(rows, r => r.Id, ascending)
            };
            // Equal keys are ordered newest Id first. For example, two 200 responses stay in
            // reverse capture order when sorting by status.
            _rows = ordered.ThenByDescending(r => r.Id).ToList();
            _endpoints = new List<BevToolsHttpEndpointSummary>();
        }

        // The selection is looked up by id in the session store, not in _rows. A selected request
        // therefore stays in the details pane even when the current filter or endpoint hides its
        // row. If the id is no longer found, the pane falls back to "Select a request."
        _selected = Ui.SelectedHttpId is long id ? Session.Http.Find(id) : null;
        _duplicates = _selected == null ? 0 : _all.Count(r => r.Signature == _selected.Signature);
    }

    /// <summary>
    /// Applies every part of the query as an AND. The free text is matched across URL, method,
    /// trigger, error and caller. The method must match without regard to case, and the trace token
    /// must be a case-insensitive prefix of TraceId. A record with no TraceId fails any trace
    /// filter.
    /// </summary>
    private static bool Matches(BevToolsHttpRecord r, BevToolsQueryFilter filter, string? method, string? trace, string? status)
    {
        if (!filter.MatchesText(new[] { r.Url, r.Method, r.TriggerDescription, r.Error, r.Caller }))
            return false;
        if (method != null && !r.Method.Equals(method, StringComparison.OrdinalIgnoreCase))
            return false;
        if (trace != null && !(r.TraceId?.StartsWith(trace, StringComparison.OrdinalIgnoreCase) ?? false))
            return false;
        if (status == null)
            return true;
        // The status token is lower-cased, so "4XX" and "4xx" behave alike. A plain code such as
        // "404" reaches the default case and matches only records whose StatusCode is exactly 404;
        // a record without a status never matches a code. "5xx" has no upper bound, so any code of
        // 500 or above passes.
        string wanted = status.ToLowerInvariant();
        return wanted switch
        {
            "2xx" => r.StatusCode is >= 200 and < 300,
            "3xx" => r.StatusCode is >= 300 and < 400,
            "4xx" => r.StatusCode is >= 400 and < 500,
            "5xx" => r.StatusCode is >= 500,
            "failed" => r.IsFailed,
            "cancelled" => r.IsCancelled,
            "pending" => r.IsPending,
            _ => r.StatusCode?.ToString() == wanted
        };
    }

    /// <summary>Cancelled requests first, then pending ones, then by status code, errors without a status last.</summary>
    private static int StatusSortKey(BevToolsHttpRecord r)
    {
        // Cancellation wins over everything else, so a cancelled request that also has a status
        // still sorts as -2. An error with no status gets 600, placing it after every real code. A
        // request with neither gets -1, just after cancelled ones when ascending.
        if (r.IsCancelled)
            return -2;
        if (r.Error != null && !r.StatusCode.HasValue)
            return 600;
        return r.StatusCode ?? -1;
    }

    /// <summary>
    /// Bound to the filter input's oninput. It stores the new text and recomputes at once, so each
    /// keystroke narrows the lists before the re-render.
    /// </summary>
    private void OnQuery(string value)
    {
        Ui.SetQuery("network", value);
        OnParametersSet();
    }

    /// <summary>
    /// Splits an endpoint label such as "GET &lt;url&gt;" at its first space. The method and the
    /// space are kept, and the rest goes through StripOrigin. If there is no space, or the text
    /// starts with one, the label is returned unchanged.
    /// </summary>
    private static string WithoutOrigin(string endpoint)
    {
        int space = endpoint.IndexOf(' ');
        if (space <= 0)
            return endpoint;
        return endpoint.Substring(0, space + 1) + BevToolsHttpMessageHandler.StripOrigin(endpoint.Substring(space + 1));
    }

    /// <summary>
    /// Returns an IOrderedEnumerable, so callers can chain ThenBy tie-breaks after the chosen key
    /// and direction.
    /// </summary>
    private static IOrderedEnumerable<T> Ordered<T, TKey>(IEnumerable<T> rows, Func<T, TKey> key, bool ascending)
        => ascending ? rows.OrderBy(key) : rows.OrderByDescending(key);

    /// <summary>
    /// Empties the session's HTTP store and drops the opened endpoint before recomputing, so the
    /// request view returns to all endpoints and the panel shows its empty state.
    /// </summary>
    private void Clear()
    {
        Session.Http.Clear();
        View.Endpoint = null;
        OnParametersSet();
    }

    private void ShowEndpoints(bool byEndpoint)
    {
        View.ByEndpoint = byEndpoint;
        OnParametersSet();
    }

    /// <summary>
    /// Opening an endpoint also leaves endpoint mode. The next OnParametersSet then takes the
    /// request branch and narrows it to this endpoint.
    /// </summary>
    private void OpenEndpoint(string endpoint)
    {
        View.Endpoint = endpoint;
        View.ByEndpoint = false;
        OnParametersSet();
    }

    private void ClearEndpoint()
    {
        View.Endpoint = null;
        OnParametersSet();
    }

    /// <summary>
    /// The second argument is true only for the text keys method and url. SortEndpoints passes true
    /// only for the endpoint key.
    /// </summary>
    private void SortRequests(string key)
    {
        View.Requests.Select(key, key == "method" || key == "url");
        OnParametersSet();
    }

    private void SortEndpoints(string key)
    {
        View.Endpoints.Select(key, key == "endpoint");
        OnParametersSet();
    }

    /// <summary>
    /// Sequence numbers are fixed literals, one per source position, as Blazor's diffing needs;
    /// they must not be computed at run time. The WebSocket branch returns early, so the split
    /// layout below is not built at all in that mode.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Ui.GetQuery("network-view") == "ws")
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "bev-split");
            builder.AddAttribute(2, "style", "flex-direction:column");
            builder.OpenComponent<BevToolsTrafficView>(3);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "bev-split");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "bev-left");
        builder.AddAttribute(8, "style", "flex-basis:58%");
        BuildToolbar(builder);

        // The endpoint chip shows only in request mode with an endpoint opened. Its ✕ button
        // clears just the endpoint and keeps the filter text.
        if (!View.ByEndpoint && View.Endpoint is string endpoint)
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "bev-toolbar");
            builder.AddMarkupContent(56, "<span class=\"bev-muted\">Endpoint</span> ");
            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", "bev-chip bev-on bev-mono");
            builder.AddContent(59, endpoint);
            builder.CloseElement();
            builder.AddMarkupContent(60, " ");
            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "type", "button");
            builder.AddAttribute(63, "aria-label", "Show the requests to every endpoint");
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearEndpoint));
            builder.AddMarkupContent(65, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "bev-scroll");
        builder.AddAttribute(68, "style", "overflow:auto");
        // The empty states are checked in order. "Nothing captured" wins over everything else. In
        // endpoint mode the table is drawn even when no endpoint matches; the "No request matches"
        // message appears only in request mode.
        if (_all.Length == 0)
            builder.AddMarkupContent(69, "<div class=\"bev-empty\">No HTTP requests captured. Requests made through IHttpClientFactory clients are tracked automatically; hand-built HttpClient instances need <code>BevToolsHttpMessageHandler</code>.</div>");
        else if (View.ByEndpoint)
            BuildEndpointTable(builder);
        else if (_rows.Count == 0)
            builder.AddMarkupContent(187, "<div class=\"bev-empty\">No request matches.</div>");
        else
            BuildRequestTable(builder);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(279, " ");
        builder.OpenElement(280, "div");
        builder.AddAttribute(281, "class", "bev-right");
        // The right pane is driven by _selected alone, so it can show a request that is not in the
        // visible rows.
        if (_selected is { } selected)
            BuildDetails(builder, selected);
        else
            builder.AddMarkupContent(447, "<div class=\"bev-empty\">Select a request.</div>");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "bev-toolbar");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "text");
        builder.AddAttribute(13, "aria-label", "Filter requests");
        builder.AddAttribute(14, "placeholder", "Filter: url text, method:GET, status:failed|cancelled|pending|2xx|4xx|5xx, trace:…");
        // CreateBinder passes the typed text to OnQuery. SetUpdatesAttributeName tells the
        // renderer that the event updates the value attribute, so the diff keeps the input's
        // current text and does not reset it.
        builder.AddAttribute(15, "value", BindConverter.FormatValue(Query));
        builder.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder<string>(this, OnQuery, Query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(17, " ");

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "bev-segmented");
        builder.AddAttribute(20, "role", "group");
        builder.AddAttribute(21, "aria-label", "Show");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        // The two aria-pressed values are always opposites, both taken from View.ByEndpoint, so
        // exactly one segment shows as pressed.
        builder.AddAttribute(24, "aria-pressed", View.ByEndpoint ? "false" : "true");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEndpoints(false)));
        builder.AddContent(26, "Requests");
        builder.CloseElement();
        builder.AddMarkupContent(27, " ");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "aria-pressed", View.ByEndpoint ? "true" : "false");
        builder.AddAttribute(31, "title", "One row per endpoint, with ids in the path as {id}: counts, failures, p50/p95 durations, bytes");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEndpoints(true)));
        builder.AddContent(33, "Endpoints");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, " ");

        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "type", "button");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
        builder.AddContent(38, "Clear");
        builder.CloseElement();
        builder.AddMarkupContent(39, " ");

        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "title", "The page's WebSockets: the Blazor Server circuit and SignalR hub connections");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowTraffic));
        builder.AddContent(44, "WebSockets (");
        builder.AddContent(45, Session.Browser.Sockets.Count);
        builder.AddContent(46, ")");
        builder.CloseElement();
        builder.AddMarkupContent(47, " ");

        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "bev-muted bev-nowrap");
        // The left figure depends on the mode. Endpoint mode shows endpoint and request counts
        // after filtering, for example "3 endpoints · 17 requests". Request mode shows the visible
        // rows over all captured records, for example "12 / 40". The failed count comes from the
        // session store, so the filter does not change it.
        builder.AddContent(50, View.ByEndpoint
            ? _endpoints.Count + " endpoints · " + _filtered + " requests"
            : _rows.Count + " / " + _all.Length);
        builder.AddMarkupContent(51, " · ");
        builder.AddContent(52, Session.Http.FailedCount);
        builder.AddContent(53, " failed");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each header is wrapped in a region, so its inner sequence numbers 0 to 7 are scoped to it
    /// and the same helper can be called at several outer positions. Numeric and Title are left out
    /// entirely when null, so the component keeps its own defaults for them. Callers space the
    /// outer sequence values apart.
    /// </summary>
    private void AddSortHeader(RenderTreeBuilder builder, int sequence, string key, string label, bool active, bool ascending, Action<string> onSort, bool? numeric = null, string? title = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BevToolsSortHeader>(0);
        builder.AddComponentParameter(1, "Key", key);
        builder.AddComponentParameter(2, "Label", label);
        if (numeric != null)
            builder.AddComponentParameter(3, "Numeric", numeric.Value);
        if (title != null)
            builder.AddComponentParameter(4, "Title", title);
        builder.AddComponentParameter(5, "Active", active);
        builder.AddComponentParameter(6, "Ascending", ascending);
        builder.AddComponentParameter(7, "OnSort", EventCallback.Factory.Create<string>(this, onSort));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void BuildEndpointTable(RenderTreeBuilder builder)
    {
        var sort = View.Endpoints;
        builder.OpenElement(70, "table");
        builder.OpenElement(71, "thead");
        builder.OpenElement(72, "tr");
        AddSortHeader(builder, 73, "endpoint", "Endpoint", sort.Key == "endpoint", sort.Ascending, SortEndpoints, numeric: false);
        AddSortHeader(builder, 81, "requests", "Requests", sort.Key == "requests", sort.Ascending, SortEndpoints);
        AddSortHeader(builder, 88, "failed", "Failed", sort.Key == "failed", sort.Ascending, SortEndpoints, title: "Errors and 4xx/5xx responses; cancelled requests are counted apart");
        AddSortHeader(builder, 96, "p50", "p50", sort.Key == "p50", sort.Ascending, SortEndpoints, title: "Median duration of the completed requests");
        AddSortHeader(builder, 104, "p95", "p95", sort.Key == "p95", sort.Ascending, SortEndpoints, title: "95th percentile duration of the completed requests (nearest rank)");
        AddSortHeader(builder, 112, "max", "Max", sort.Key == "max", sort.Ascending, SortEndpoints);
        AddSortHeader(builder, 119, "bytes", "Received", sort.Key == "bytes", sort.Ascending, SortEndpoints, title: "Response bodies, as the transport reported them");
        AddSortHeader(builder, 127, "last", "Last", sort.Key == "last", sort.Ascending, SortEndpoints);
        builder.AddMarkupContent(134, "<th>Sent from</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(136, "tbody");
        // Rows that contain any failure get the error severity class. Clicking anywhere on the row
        // opens that endpoint's requests.
        foreach (var e in _endpoints)
        {
            builder.OpenElement(137, "tr");
            builder.AddAttribute(138, "class", "bev-row " + (e.Failed > 0 ? "bev-sev-error" : ""));
            builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEndpoint(e.Endpoint)));

            builder.OpenElement(140, "td");
            builder.AddAttribute(141, "class", "bev-mono bev-truncate");
            builder.AddAttribute(142, "style", "max-width:340px");
            builder.OpenElement(143, "button");
            builder.AddAttribute(144, "type", "button");
            builder.AddAttribute(145, "class", "bev-link bev-mono");
            builder.AddAttribute(146, "title", e.Endpoint + ": show its requests (" + e.DistinctUrls + " different URL" + (e.DistinctUrls == 1 ? "" : "s") + ")");
            // Stopping propagation keeps a click on the link from also reaching the row's onclick.
            // Without it, OpenEndpoint would run twice for one click.
            builder.AddEventStopPropagationAttribute(147, "onclick", true);
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEndpoint(e.Endpoint)));
            builder.AddContent(149, WithoutOrigin(e.Endpoint));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(151, "td");
            builder.AddAttribute(152, "class", "bev-num");
            builder.AddContent(153, e.Requests);
            builder.CloseElement();

            builder.OpenElement(155, "td");
            builder.AddAttribute(156, "class", "bev-num " + (e.Failed > 0 ? "bev-err" : ""));
            builder.AddContent(157, e.Failed);
            // The cancelled count is appended after the failed count, not added to it, matching
            // the header's note that cancelled requests are counted apart.
            builder.AddContent(158, e.Cancelled > 0 ? " · " + e.Cancelled + " cancelled" : "");
            builder.CloseElement();

            builder.OpenElement(160, "td");
            builder.AddAttribute(161, "class", "bev-num");
            builder.AddContent(162, BevToolsFmt.Ms(e.P50Ms));
            builder.CloseElement();

            builder.OpenElement(164, "td");
            builder.AddAttribute(165, "class", "bev-num");
            builder.AddContent(166, BevToolsFmt.Ms(e.P95Ms));
            builder.CloseElement();

            builder.OpenElement(168, "td");
            builder.AddAttribute(169, "class", "bev-num");
            builder.AddContent(170, BevToolsFmt.Ms(e.MaxMs));
            builder.CloseElement();

            builder.OpenElement(172, "td");
            builder.AddAttribute(173, "class", "bev-num");
            builder.AddContent(174, BevToolsFmt.Bytes(e.ResponseBytes));
            builder.CloseElement();

            builder.OpenElement(176, "td");
            builder.AddAttribute(177, "class", "bev-num");
            builder.AddAttribute(178, "title", BevToolsFmt.Time(e.LastAt));
            builder.AddContent(179, BevToolsFmt.Ago(e.LastAt));
            builder.AddContent(180, e.LastStatus is int lastStatus ? " · " + lastStatus : "");
            builder.CloseElement();

            builder.OpenElement(182, "td");
            builder.AddAttribute(183, "class", "bev-mono bev-truncate");
            builder.AddAttribute(184, "style", "max-width:220px");
            // Callers is a list of name and count pairs. The tooltip lists all of them, and the
            // cell shows only the first. For example, first ("A", 3) with a CallerCount of 4 gives
            // "A ×3 +3", and a single caller seen once gives just "A".
            builder.AddAttribute(185, "title", string.Join(", ", e.Callers.Select(c => c.Item1 + " ×" + c.Item2)));
            string callers;
            if (e.Callers.Count != 0)
            {
                var first = e.Callers[0];
                callers = first.Item1
                    + (first.Item2 > 1 ? " ×" + first.Item2 : "")
                    + (e.CallerCount > 1 ? " +" + (e.CallerCount - 1) : "");
            }
            else
            {
                callers = "–";
            }
            builder.AddContent(186, callers);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildRequestTable(RenderTreeBuilder builder)
    {
        var sort = View.Requests;
        builder.OpenElement(188, "table");
        builder.OpenElement(189, "thead");
        builder.OpenElement(190, "tr");
        AddSortHeader(builder, 191, "time", "Time", sort.Key == "time", sort.Ascending, SortRequests, numeric: false);
        AddSortHeader(builder, 199, "method", "Method", sort.Key == "method", sort.Ascending, SortRequests, numeric: false);
        AddSortHeader(builder, 207, "url", "URL", sort.Key == "url", sort.Ascending, SortRequests, numeric: false);
        AddSortHeader(builder, 215, "status", "Status", sort.Key == "status", sort.Ascending, SortRequests);
        AddSortHeader(builder, 222, "duration", "Duration", sort.Key == "duration", sort.Ascending, SortRequests);
        AddSortHeader(builder, 229, "size", "Size", sort.Key == "size", sort.Ascending, SortRequests);
        builder.AddMarkupContent(236, "<th>Trigger</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(238, "tbody");
        // Virtualize renders only the rows in view. Items must be an ICollection, hence the cast
        // of the list. ItemSize 23 is the estimated row height in pixels used to size the spacers,
        // and the spacers are tr elements so they stay valid inside the tbody.
        builder.OpenComponent<Virtualize<BevToolsHttpRecord>>(239);
        builder.AddComponentParameter(240, "Items", (ICollection<BevToolsHttpRecord>)_rows);
        builder.AddComponentParameter(241, "ItemSize", 23f);
        builder.AddComponentParameter(242, "SpacerElement", "tr");
        builder.AddComponentParameter(243, "ChildContent", (RenderFragment<BevToolsHttpRecord>)(r => rowBuilder => BuildRequestRow(rowBuilder, r)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildRequestRow(RenderTreeBuilder builder, BevToolsHttpRecord r)
    {
        builder.OpenElement(244, "tr");
        // Failure takes precedence over cancellation for the row colour. The selected-row class is
        // compared against Ui's id, not against _selected.
        builder.AddAttribute(245, "class", "bev-row " + (Ui.SelectedHttpId == r.Id ? "bev-selected" : "") + " " + (r.IsFailed ? "bev-sev-error" : r.IsCancelled ? "bev-sev-warning" : ""));
        builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // Only the id is stored here. _selected and _duplicates are derived from it in
            // OnParametersSet.
            Ui.SelectedHttpId = r.Id;
            Ui.Touch();
        }));

        builder.OpenElement(247, "td");
        builder.AddAttribute(248, "class", "bev-mono");
        builder.AddContent(249, BevToolsFmt.Time(r.StartedAt));
        builder.CloseElement();

        builder.OpenElement(251, "td");
        builder.AddAttribute(252, "class", "bev-mono");
        builder.AddContent(253, r.Method);
        builder.CloseElement();

        builder.OpenElement(255, "td");
        builder.AddAttribute(256, "class", "bev-mono bev-truncate");
        builder.AddAttribute(257, "style", "max-width:320px");
        builder.AddAttribute(258, "title", r.Url);
        builder.AddContent(259, BevToolsHttpMessageHandler.StripOrigin(r.Url));
        builder.CloseElement();

        builder.OpenElement(261, "td");
        builder.AddAttribute(262, "class", "bev-num " + (r.IsFailed ? "bev-err" : r.IsCancelled ? "bev-warn" : ""));
        builder.AddAttribute(263, "title", r.IsCancelled ? r.Error : null);
        // Cancellation wins, then any error shows as "ERR". Otherwise the code is shown, or "…"
        // while no status exists. The tooltip carries the error text only for cancelled rows.
        builder.AddContent(264, r.IsCancelled ? "cancelled" : r.Error != null ? "ERR" : r.StatusCode?.ToString() ?? "…");
        builder.CloseElement();

        builder.OpenElement(266, "td");
        builder.AddAttribute(267, "class", "bev-num");
        builder.AddContent(268, r.IsPending ? "pending" : BevToolsFmt.Ms(r.DurationMs));
        builder.CloseElement();

        builder.OpenElement(270, "td");
        builder.AddAttribute(271, "class", "bev-num");
        builder.AddContent(272, BevToolsFmt.Bytes(r.ResponseBytes));
        builder.CloseElement();

        builder.OpenElement(274, "td");
        builder.AddAttribute(275, "class", "bev-truncate bev-muted");
        builder.AddAttribute(276, "style", "max-width:180px");
        // The tooltip joins the trigger and the full Caller, skipping nulls. The visible text
        // prefers the trigger and otherwise shows CallerComponent, or a dash when no caller was
        // recorded.
        builder.AddAttribute(277, "title", string.Join(" · ", new[] { r.TriggerDescription, r.Caller == null ? null : "from " + r.Caller }.Where(t => t != null)));
        builder.AddContent(278, r.TriggerDescription ?? (r.Caller == null ? "–" : "from " + r.CallerComponent));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildDetails(RenderTreeBuilder builder, BevToolsHttpRecord s)
    {
        builder.OpenElement(282, "div");
        builder.AddAttribute(283, "class", "bev-section");
        builder.OpenElement(284, "div");
        builder.AddAttribute(285, "class", "bev-section-title bev-mono");
        builder.AddContent(286, s.Method);
        builder.AddContent(287, " ");
        builder.AddContent(288, BevToolsHttpMessageHandler.StripOrigin(s.Url));
        builder.CloseElement();
        builder.AddMarkupContent(289, " ");

        builder.OpenElement(290, "div");
        builder.AddAttribute(291, "class", "bev-section-body");
        builder.OpenElement(292, "dl");
        builder.AddAttribute(293, "class", "bev-kv");

        builder.AddMarkupContent(294, "<dt>URL</dt>");
        builder.OpenElement(295, "dd");
        builder.AddAttribute(296, "class", "bev-mono");
        builder.AddContent(297, s.Url);
        builder.CloseElement();

        builder.AddMarkupContent(299, "<dt>Status</dt>");
        builder.OpenElement(300, "dd");
        // An error message takes precedence over the status. Only when neither an error nor a code
        // exists does the cell read "pending".
        builder.AddContent(301, s.Error ?? (s.StatusCode.HasValue ? s.StatusCode + " " + s.ReasonPhrase : "pending"));
        builder.CloseElement();

        builder.AddMarkupContent(303, "<dt>Started</dt>");
        builder.OpenElement(304, "dd");
        builder.AddContent(305, BevToolsFmt.Time(s.StartedAt));
        builder.CloseElement();

        builder.AddMarkupContent(307, "<dt>Duration</dt>");
        builder.OpenElement(308, "dd");
        builder.AddContent(309, BevToolsFmt.Ms(s.DurationMs));
        builder.CloseElement();

        builder.AddMarkupContent(311, "<dt>Request size</dt>");
        builder.OpenElement(312, "dd");
        builder.AddContent(313, BevToolsFmt.Bytes(s.RequestBytes));
        builder.CloseElement();

        builder.AddMarkupContent(315, "<dt>Response size</dt>");
        builder.OpenElement(316, "dd");
        builder.AddContent(317, BevToolsFmt.Bytes(s.ResponseBytes));
        builder.AddContent(318, " ");
        builder.AddContent(319, s.ContentType == null ? "" : "· " + s.ContentType);
        builder.CloseElement();

        builder.AddMarkupContent(321, "<dt>Trigger</dt>");
        builder.OpenElement(322, "dd");
        // The trigger link appears only when the request is tied to an event id, and clicking it
        // asks the host to select that event.
        if (s.TriggerEventId is long triggerEventId)
        {
            builder.OpenElement(323, "button");
            builder.AddAttribute(324, "type", "button");
            builder.AddAttribute(325, "class", "bev-link");
            builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(triggerEventId)));
            builder.AddContent(327, s.TriggerDescription);
            builder.AddMarkupContent(328, " ↗");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(329, "<span class=\"bev-muted\">not inside a UI event (lifecycle method, timer or background work)</span>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(331, "<dt>Sent from</dt>");
        builder.OpenElement(332, "dd");
        builder.AddAttribute(333, "class", "bev-mono");
        // Three cases are checked in order: a recorded component, with an optional "via" note; an
        // explanation stored in CallerMissing; and otherwise a note that caller capture is off.
        if (s.CallerComponent is string component)
        {
            builder.AddContent(334, component);
            if (s.CallerVia is string via)
            {
                builder.OpenElement(335, "span");
                builder.AddAttribute(336, "class", "bev-muted");
                builder.AddContent(337, " via ");
                builder.AddContent(338, via);
                builder.CloseElement();
            }
        }
        else if (s.CallerMissing is string missing)
        {
            builder.OpenElement(339, "span");
            builder.AddAttribute(340, "class", "bev-muted");
            builder.AddAttribute(341, "style", "font-family:inherit");
            builder.AddContent(342, missing);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(343, "<span class=\"bev-muted\" style=\"font-family:inherit\">not captured (CaptureHttpCallers is off)</span>");
        }
        builder.CloseElement();

        if (s.Protocol is string protocol)
        {
            builder.AddMarkupContent(344, "<dt>Protocol</dt>");
            builder.OpenElement(345, "dd");
            builder.AddContent(346, protocol);
            builder.AddContent(347, s.GraphQlOperation is string operation ? " · operation " + operation : "");
            // For server-sent events, a note says that the shown duration covers only the time to
            // the response headers.
            builder.AddContent(348, protocol == "server-sent events" ? " · the duration is to the response headers; the events stream after it" : "");
            builder.CloseElement();
        }

        builder.AddMarkupContent(349, "<dt>Trace</dt>");
        builder.OpenElement(350, "dd");
        if (s.TraceId is string traceId)
        {
            builder.OpenElement(351, "span");
            builder.AddAttribute(352, "class", "bev-mono");
            builder.AddAttribute(353, "title", "The W3C trace id the request carried to the server (traceparent): what the server's spans and logs are filed under in a tracing backend");
            builder.AddContent(354, traceId);
            builder.AddMarkupContent(355, " · ");
            builder.AddContent(356, s.SpanId);
            builder.CloseElement();
            builder.AddContent(357, " ");
            builder.OpenElement(358, "button");
            builder.AddAttribute(359, "type", "button");
            builder.AddAttribute(360, "class", "bev-link");
            // Opens the logs panel with a "trace:" query built from this request's trace id.
            builder.AddAttribute(361, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.ShowPanel("logs", "trace:" + traceId)));
            builder.AddMarkupContent(362, "logs in it ↗");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(363, "<span class=\"bev-muted\">none sent (no traceparent header: the client propagates no trace)</span>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(365, "<dt>Timeline</dt>");
        builder.OpenElement(366, "dd");
        builder.OpenElement(367, "button");
        builder.AddAttribute(368, "type", "button");
        builder.AddAttribute(369, "class", "bev-link");
        builder.AddAttribute(370, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(s.TimelineEventId)));
        builder.AddMarkupContent(371, "open event ↗");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(372, " ");
        builder.OpenElement(373, "div");
        builder.AddAttribute(374, "class", "bev-muted");
        builder.AddAttribute(375, "style", "margin-top:4px");
        // The reasons are tested in order. BevToolsHttpBodies.Allowed comes first. If it refuses,
        // the message names the first unmet condition: the option is off, then the value access is
        // not Full. The last message is reached only when the option is on and the access is Full.
        builder.AddContent(376, BevToolsHttpBodies.Allowed(Session)
            ? "Text bodies are captured (CaptureHttpBodies) and redacted."
            : !Session.Options.CaptureHttpBodies
                ? "Bodies are not captured (CaptureHttpBodies is off)."
                : Session.ValueAccess != BevToolsValueAccess.Full
                    ? $"Bodies are not captured: CaptureHttpBodies is on, but bodies are read only at value access Full (it is {Session.ValueAccess})."
                    : "Bodies are not captured: CaptureHttpBodies is on, but in a process that serves many users bodies are read only in Development.");
        builder.AddContent(377, " Sensitive headers and query values are redacted.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Header sections are skipped when the list is null or empty. They get outer sequences 378
        // and 397, and each opens its own region for its inner numbering.
        if (s.RequestHeaders is { Count: > 0 } requestHeaders)
            AddHeaderSection(builder, 378, "Request headers (", requestHeaders);
        if (s.ResponseHeaders is { Count: > 0 } responseHeaders)
            AddHeaderSection(builder, 397, "Response headers (", responseHeaders);

        // A body section is drawn when there is either a body or a note explaining its absence.
        if (s.RequestBody != null || s.RequestBodyNote != null)
            AddBodySection(builder, 416, "Request body", s.RequestBody, s.RequestBodyNote);
        if (s.ResponseBody != null || s.ResponseBodyNote != null)
            AddBodySection(builder, 427, "Response body", s.ResponseBody, s.ResponseBodyNote);

        // This chip appears only when at least one other captured record shares the selected
        // request's Signature.
        if (_duplicates > 1)
        {
            builder.OpenElement(438, "div");
            builder.AddAttribute(439, "class", "bev-section");
            builder.OpenElement(440, "div");
            builder.AddAttribute(441, "class", "bev-section-body");
            builder.OpenElement(442, "span");
            builder.AddAttribute(443, "class", "bev-chip bev-warn");
            builder.AddContent(444, "This exact request appears ");
            builder.AddContent(445, _duplicates);
            builder.AddContent(446, " times in the buffer.");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The title is passed with its opening parenthesis, and the count and ")" are appended here,
    /// giving for example "Request headers (5)". Inside the region, each header row reuses the same
    /// fixed sequence numbers, as usual for loops in Blazor.
    /// </summary>
    private static void AddHeaderSection(RenderTreeBuilder builder, int sequence, string title, IReadOnlyList<KeyValuePair<string, string>> headers)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-section");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bev-section-title");
        builder.AddContent(4, title);
        builder.AddContent(5, headers.Count);
        builder.AddContent(6, ")");
        builder.CloseElement();
        builder.AddMarkupContent(7, " ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "bev-section-body");
        builder.OpenElement(10, "table");
        builder.OpenElement(11, "tbody");
        foreach (var header in headers)
        {
            builder.OpenElement(12, "tr");
            builder.OpenElement(13, "td");
            builder.AddAttribute(14, "class", "bev-mono");
            builder.AddContent(15, header.Key);
            builder.CloseElement();
            builder.OpenElement(16, "td");
            builder.AddAttribute(17, "class", "bev-mono");
            builder.AddContent(18, header.Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddBodySection(RenderTreeBuilder builder, int sequence, string title, string? body, string? note)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-section");
        builder.AddMarkupContent(2, "<div class=\"bev-section-title\">" + title + " <span class=\"bev-muted\" style=\"font-weight:normal\">redacted · CaptureHttpBodies</span></div> ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bev-section-body");
        // The body wins when both a body and a note are present. The note is shown only when the
        // body is null.
        if (body != null)
        {
            builder.OpenElement(5, "pre");
            builder.AddAttribute(6, "class", "bev-pre");
            builder.AddContent(7, body);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "bev-muted");
            builder.AddContent(10, note);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
