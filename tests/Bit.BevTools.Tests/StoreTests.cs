/*
 * Exercises the session's stores and analysers directly, on sessions built by TestHost. Covered
 * are the timeline's capacity and pause, error grouping and redaction, a tracked JS runtime, state
 * diffs, the value inspector, the service graph, the diagnostic rules and route matching. Private
 * helper types supply the input: a runtime whose calls return a file reference, a cart that raises
 * Changed on each Add, a node that refers to itself, and small services forming a cycle, a captive
 * dependency and a missing one. Found forces a diagnostics run and returns the single finding of
 * one rule.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Bit.BevTools.Tests;

/// <summary>The rules the session's stores keep: capacity, pause, grouping, diffs and redaction.</summary>
public class StoreTests
{
    [Fact]
    public void Timeline_keeps_the_newest_events_and_nothing_while_paused()
    {
        // A capacity of 3 with 5 events keeps e3 to e5, dropping the oldest first.
        var session = TestHost.Session(o => o.MaxEvents = 3);
        for (var i = 1; i <= 5; i++)
            session.Timeline.Record(new BevToolsEvent { Kind = BevToolsEventKind.Custom, Title = "e" + i });

        Assert.Equal(["e3", "e4", "e5"], session.Timeline.Snapshot().Select(e => e.Title));

        session.PauseCapture();
        // While capture is paused, Record and AddMarker return 0 and keep nothing.
        Assert.Equal(0, session.Timeline.Record(new BevToolsEvent { Title = "lost" }));
        Assert.Equal(0, session.AddMarker());
        session.ResumeCapture();
        // After resuming, the marker gets an id above 0 and the title Marker 1, so the attempt
        // made while paused used up no number.
        Assert.True(session.AddMarker() > 0);
        Assert.Equal("Marker 1", session.Timeline.Snapshot()[^1].Title);
    }

    [Fact]
    public void Errors_group_by_type_message_and_site_and_are_redacted()
    {
        var session = TestHost.Session();
        // Three exceptions with the same type, message and throw site group into one entry, and
        // Add returns that shared entry each time.
        var added = Enumerable.Range(0, 3).Select(_ => session.Errors.Add(TestHost.Thrown("login failed, password=hunter2"), "test")).ToList();
        var first = added[0];
        Assert.All(added, e => Assert.Same(first, e));
        session.Errors.Add(TestHost.Thrown("another"), "test");

        var errors = session.Errors.Snapshot();
        Assert.Equal(2, errors.Length);
        Assert.Equal(3, first!.Count);
        // The password=value pair in the message is redacted before it is stored.
        Assert.DoesNotContain("hunter2", first.Message);
        Assert.Contains(session.Timeline.Snapshot(), e => e.Kind == BevToolsEventKind.Error);

        // force: true runs the rules now instead of waiting for their timer.
        session.Diagnostics.Evaluate(force: true);
        var repeated = Assert.Single(session.Diagnostics.Findings, f => f.Diagnostic.RuleId == "repeated-error");
        Assert.Contains("InvalidOperationException", repeated.Diagnostic.Title + repeated.Diagnostic.Evidence);
    }

    [Fact]
    public async Task Tracked_runtime_records_its_calls_and_hands_a_stream_reference_back_as_one()
    {
        var session = TestHost.Session();
        var runtime = new FileRuntime().WithBevToolsTracking(session);

        // A picked file's bytes come as a stream reference (in the framework, also an object reference).
        Assert.IsType<FileData>(await runtime.InvokeAsync<IJSStreamReference>("readFileData", ["file-1"]));
        Assert.Equal("readFileData", Assert.Single(session.Interop.Snapshot()).Identifier);
    }

    private sealed class FileRuntime : IJSRuntime
    {
        /// <summary>
        /// Every call returns a new FileData, cast to whatever type the caller asked for.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => ValueTask.FromResult((TValue)(object)new FileData());
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<TValue>(identifier, args);
    }

    private sealed class FileData : IJSObjectReference, IJSStreamReference
    {
        public long Length => 0;
        public ValueTask<Stream> OpenReadStreamAsync(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) => ValueTask.FromResult<Stream>(new MemoryStream());
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => throw new NotSupportedException();
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => throw new NotSupportedException();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class Cart : IBevToolsStateProvider
    {
        public List<string> Items { get; } = [];
        public string ApiToken { get; set; } = "t-1";
        public string Name => "Cart";
        public object? GetSnapshot() => new { Items = Items.ToArray(), ApiToken, Count = Items.Count };
        public event Action<BevToolsStateChangeInfo>? Changed;
        /// <summary>
        /// Each Add changes Items, Count and ApiToken (t-2 after the second add) and only then
        /// raises Changed, so a snapshot taken on the event sees the new state.
        /// </summary>
        public void Add(string item) { Items.Add(item); ApiToken = "t-" + Items.Count; Changed?.Invoke(new("add", item)); }
    }

    [Fact]
    public void State_changes_record_what_differs_with_sensitive_members_hidden()
    {
        var session = TestHost.Session();
        var cart = new Cart();
        session.State.Add(cart, "test");

        cart.Add("apple");
        cart.Add("pear");

        // The cart has one state entry with two changes, one for each Add.
        var changes = Assert.Single(session.State.Entries).Changes;
        Assert.Equal(2, changes.Count);
        var second = changes[1];
        // The second change shows Count going from 1 to 2 and Items/[1] added as pear; list
        // positions appear as [n] path segments.
        Assert.Contains(second.Changes, d => d.Path == "Count" && d.Kind == "changed" && d.Before == "1" && d.After == "2");
        Assert.Contains(second.Changes, d => d.Path == "Items/[1]" && d.Kind == "added" && d.After == "pear");
        // ApiToken also changed, but it is masked as *** in the snapshot and left out of the diff.
        Assert.Equal("***", second.Snapshot["ApiToken"]);
        Assert.DoesNotContain(second.Changes, d => d.Path == "ApiToken");
        Assert.Contains(session.Timeline.Snapshot(), e => e.Kind == BevToolsEventKind.StateChange && e.Title == "Cart: add");
    }

    private sealed class Node
    {
        public string Name { get; set; } = "root";
        public string Password { get; set; } = "secret";
        public Node? Self { get; set; }
        public List<int> Values { get; } = [1, 2, 3];
    }

    [Fact]
    public void Inspector_follows_paths_stops_at_cycles_and_honours_value_access()
    {
        var node = new Node();
        // Self points back at node itself, forming a cycle.
        node.Self = node;
        var inspector = TestHost.Session().Inspector;

        var root = inspector.Describe("node", node, "");
        Assert.True(root.IsExpandable);
        var children = inspector.Children(node, "");
        Assert.Equal("***", children.Single(c => c.Name == "Password").Display);
        // Self refers back to node, so it is marked Circular instead of being expanded again.
        Assert.Equal(BevToolsNodeKind.Circular, children.Single(c => c.Name == "Self").Kind);
        Assert.Equal(["1", "2", "3"], inspector.Children(node, "Values").Select(c => c.Display));

        // None hides even the root's value and lists no children; Shallow shows plain values such
        // as 42 but does not expand objects.
        var hidden = TestHost.Session(o => o.ValueAccess = BevToolsValueAccess.None).Inspector;
        Assert.Equal("hidden", hidden.Describe("node", node, "").Display);
        Assert.Empty(hidden.Children(node, ""));
        var shallow = TestHost.Session(o => o.ValueAccess = BevToolsValueAccess.Shallow).Inspector;
        Assert.Equal("42", shallow.Describe("n", 42, "").Display);
        Assert.False(shallow.Describe("node", node, "").IsExpandable);
    }

    /// <summary>
    /// Cache is a singleton that takes the scoped IClock, a captive dependency; A and B depend on
    /// each other; IMissing is never registered.
    /// </summary>
    private interface IClock;
    private sealed class Clock : IClock;
    private interface IA;
    private interface IB;
    private sealed class A(IB b) : IA;
    private sealed class B(IA a) : IB;
    private sealed class Cache(IClock clock, IMissing missing) { }
    private interface IMissing;

    [Fact]
    public void Service_graph_finds_captive_dependencies_cycles_and_what_is_missing()
    {
        var services = new ServiceCollection();
        services.AddScoped<IClock, Clock>();
        services.AddSingleton<Cache>();
        services.AddTransient<IA, A>();
        services.AddTransient<IB, B>();
        // IB is registered twice, and the earlier registration counts as shadowed, since the
        // container resolves the last one.
        services.AddTransient<IB, B>();

        var graph = new BevToolsServiceGraph([.. services]);

        var cache = graph.Services.Single(s => s.ServiceType == typeof(Cache));
        // Missing dependencies are listed by their short type name.
        Assert.Equal(["IMissing"], cache.UnresolvedDependencies);
        Assert.Contains(graph.Findings, f => f.RuleId == "di.captive-dependency" && f.Title.Contains("IClock"));
        Assert.Contains(graph.Findings, f => f.RuleId == "di.dependency-cycle");
        Assert.Single(graph.Services, s => s.ServiceType == typeof(IB) && s.IsShadowed);
        // CreateGraph(null) must not yield a captured graph; the conditional turns that case into
        // null for Assert.Null.
        Assert.Null(BevToolsRegistry.CreateGraph(null).Value is { IsCaptured: true } ? "captured" : null);
    }

    private static BevToolsDiagnostic Found(BevToolsSession session, string ruleId)
    {
        session.Diagnostics.Evaluate(force: true);
        return Assert.Single(session.Diagnostics.Findings, f => f.Diagnostic.RuleId == ruleId).Diagnostic;
    }

    [Fact]
    public void Diagnostics_report_a_render_batch_of_the_cascade_size()
    {
        var session = TestHost.Session();
        // A batch of 25 renders equals the threshold and is still reported, so the rule fires at
        // 25 and not only above it.
        session.Timeline.Record(new BevToolsEvent { Kind = BevToolsEventKind.RenderBatch, Data = new() { ["count"] = 25 } });
        Assert.Contains("threshold 25", Found(session, "render-cascade").Evidence);
    }

    [Fact]
    public void Diagnostics_report_a_slow_event_handler()
    {
        var session = TestHost.Session();
        session.Timeline.Record(new BevToolsEvent { Kind = BevToolsEventKind.UiEvent, Title = "onclick → Save", DurationMs = 150 });
        // 150 ms is over the 100 ms threshold.
        Assert.Contains("threshold 100", Found(session, "slow-event-handler").Evidence);
    }

    [Fact]
    public void Diagnostics_cleared_stay_away_from_later_runs_but_new_findings_show_and_rerun_brings_them_back()
    {
        var session = TestHost.Session();
        session.Timeline.Record(new BevToolsEvent { Kind = BevToolsEventKind.UiEvent, Title = "onclick → Save", DurationMs = 150 });
        Found(session, "slow-event-handler");
        // Clear keeps the current findings out of later unforced runs, yet the new Load event is
        // still reported; Rerun brings both back, two findings in all.
        session.Diagnostics.Clear();
        session.Diagnostics.Evaluate(false);
        Assert.Empty(session.Diagnostics.Findings);

        session.Timeline.Record(new BevToolsEvent { Kind = BevToolsEventKind.UiEvent, Title = "onclick → Load", DurationMs = 150 });
        session.Diagnostics.Evaluate(false);
        Assert.EndsWith("Load", Assert.Single(session.Diagnostics.Findings).Diagnostic.Title);
        session.Diagnostics.Rerun();
        Assert.Equal(2, session.Diagnostics.Findings.Length);
    }

    [Fact]
    public void Diagnostics_report_excessive_js_interop_to_one_identifier()
    {
        var session = TestHost.Session();
        // 50 calls to one identifier at the same moment reach the threshold of 50 calls per
        // second.
        for (var i = 0; i < 50; i++)
            session.Interop.Add(session, new() { Id = i, At = DateTimeOffset.UtcNow, Direction = BevToolsJsInteropDirection.JsToDotNet, Identifier = "OnScroll" });
        Assert.Contains("threshold 50 calls/s", Found(session, "excessive-js-interop").Evidence);
    }

    [Fact]
    public void Diagnostics_report_the_service_graphs_lifetime_findings()
    {
        var services = TestHost.Services(Microsoft.Extensions.Hosting.Environments.Development);
        services.AddScoped<IClock, Clock>();
        services.AddSingleton<Cache>();
        services.AddBitBevToolsServices(o => o.Enabled = true);
        var session = services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<BevToolsSession>();
        // The session's diagnostics include this collection's service graph, so Cache capturing
        // IClock is reported.
        Assert.Contains("IClock", Found(session, "di.captive-dependency").Title);
    }

    /// <summary>
    /// Cases: an int constraint matches only digits, a catch-all takes the rest including slashes,
    /// a missing optional parameter gives an empty value, literals match regardless of case, and
    /// extra segments mean no match.
    /// </summary>
    [Theory]
    [InlineData("/items/{id:int}", "/items/7", "id=7")]
    [InlineData("/items/{id:int}", "/items/x", null)]
    [InlineData("/docs/{*path}", "/docs/a/b", "path=a/b")]
    [InlineData("/p/{name?}", "/p", "name=")]
    [InlineData("/counter", "/Counter", "")]
    [InlineData("/counter", "/counter/extra", null)]
    public void Route_templates_match_like_the_router(string template, string path, string? values)
    {
        var match = BevToolsRoutingReader.Match(template, path);
        // Values are joined as key=value with commas; a match with no parameters gives an empty
        // string, which differs from null for no match.
        Assert.Equal(values, match is null ? null : string.Join(",", match.Select(v => v.Key + "=" + v.Value)));
    }
}
