/*
 * Renders BevToolsPanel with bUnit after Arrange registers a Development environment, the loader
 * with the badge shown, loose JS interop and Server renderer info. Arrange also resolves the
 * session the panel shares. Each test drives the panel through its public methods via InvokeAsync,
 * which runs them on the renderer's dispatcher. It then waits for the markup or the session to
 * change. The tests cover the toggle and tabs, the component tree filter, the timed diagnostics
 * run, export, routing and interop in both directions.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.JSInterop;

namespace Bit.BevTools.Tests;

/// <summary>The panel as the loader renders it: the shortcut opens it, every tab draws, a session exports.</summary>
public class PanelTests : BunitContext
{
    private BevToolsSession Arrange()
    {
        // Loose mode makes JS calls the panel issues return default results instead of failing as
        // unplanned.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Development lets the loader open the tools without extra options, as AttachPolicyTests
        // shows.
        Services.AddSingleton<IHostEnvironment>(new Microsoft.Extensions.Hosting.Internal.HostingEnvironment { EnvironmentName = Environments.Development });
        Services.AddBitBevToolsLoaderServices(o => o.ShowBadge = true);
        SetRendererInfo(new Microsoft.AspNetCore.Components.RendererInfo("Server", true));
        return Services.GetRequiredService<BevToolsSession>();
    }

    [Fact]
    public void Toggle_opens_the_panel_and_every_tab_renders()
    {
        var session = Arrange();
        session.Errors.Add(TestHost.Thrown("boom"), "test");
        var panel = Render<BevToolsPanel>();
        // Before Toggle only the badge is rendered, not the panel.
        Assert.Contains("bev-badge", panel.Markup);
        Assert.DoesNotContain("bev-panel", panel.Markup);

        panel.InvokeAsync(panel.Instance.Toggle);
        panel.WaitForAssertion(() => Assert.Contains("bev-panel", panel.Markup));

        foreach (var id in BevToolsPanel.BuiltInPanelIds)
        {
            panel.InvokeAsync(() => panel.Instance.ShowPanel(id));
            // WaitForAssertion retries until the re-render shows an active tab, because the change
            // arrives asynchronously.
            panel.WaitForAssertion(() => Assert.Contains("bev-tab bev-active", panel.Markup));
            Assert.Equal(id, session.Ui.ActivePanel);
        }

        panel.InvokeAsync(() => panel.Instance.SelectError(session.Errors.Snapshot()[0].Id));
        panel.WaitForAssertion(() => Assert.Contains("boom", panel.Markup));
        // Rendering the panel itself leaves the session with tracked components.
        Assert.True(session.Components.TrackedCount > 0);
    }

    [Fact]
    public void A_filter_that_matches_a_component_keeps_its_children_in_the_tree()
    {
        Arrange();
        var panel = Render<BevToolsPanel>();
        // The test renderer's root matches; the fragment under it does not match the text itself.
        panel.InvokeAsync(() => panel.Instance.ShowPanel("components", "BunitRootComponent"));

        // Find throws when no .bev-tree element exists, so this also checks that the tree was
        // drawn.
        panel.WaitForAssertion(() => Assert.Contains("ContainerFragment", panel.Find(".bev-tree").TextContent));
    }

    [Fact]
    public void The_open_panel_runs_the_diagnostic_rules_each_second()
    {
        var session = Arrange();
        var panel = Render<BevToolsPanel>();
        panel.InvokeAsync(panel.Instance.Toggle);
        panel.InvokeAsync(() => panel.Instance.ShowPanel("diagnostics"));

        // 150 ms is above the 100 ms slow-handler threshold that StoreTests checks, so this event
        // must be reported.
        session.Timeline.Record(new BevToolsEvent { Kind = BevToolsEventKind.UiEvent, Title = "onclick Save", DurationMs = 150 });
        // Up to 5 s gives the panel's once-a-second run time to fire without a forced evaluation.
        panel.WaitForAssertion(() => Assert.Contains("Slow event handler: onclick Save", panel.Markup), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void A_session_exports_as_json_with_its_records_redacted()
    {
        var session = Arrange();
        // The message contains a token=value pair whose value must not appear anywhere in the
        // exported JSON.
        session.Errors.Add(TestHost.Thrown("token=abc123 rejected"), "test");
        session.AddMarker("checkpoint");

        using var json = JsonDocument.Parse(BevToolsSessionExporter.ToJson(session));
        var root = json.RootElement;
        Assert.True(root.TryGetProperty("logs", out _));
        // The marker may sit under any top-level property, so every property's value is searched.
        Assert.Contains(root.EnumerateObject(), p => p.Value.ToString().Contains("checkpoint"));
        Assert.DoesNotContain("abc123", root.ToString());
        Assert.Contains("InvalidOperationException", root.ToString());
        Assert.Contains("InvalidOperationException", BevToolsSessionExporter.ToMarkdownReport(session));
    }

    [Fact]
    public void Routing_names_the_rendered_page_and_lists_the_apps_navigations()
    {
        var session = Arrange();
        Render<BevToolsPanel>();
        Services.GetRequiredService<NavigationManager>().NavigateTo("/sign-in");
        // Navigating adds a timeline event, and tracking a SignInPage instance makes it the page
        // the routing reader reports.
        session.Components.Track(new SignInPage(), instrumented: false);

        Assert.Equal(typeof(SignInPage).FullName, BevToolsRoutingReader.Read(session).Current.PageType);
        Assert.Contains(session.Timeline.Snapshot(), e => e.Kind == BevToolsEventKind.Navigation && e.Title == "Navigate to /sign-in");
    }

    [Fact]
    public void The_bridges_calls_from_js_into_dotnet_are_listed_in_the_sessions_interop()
    {
        var session = Arrange();
        var panel = Render<BevToolsPanel>();
        // Three calls are counted but one is unlisted, so only two appear in detail while
        // JsToDotNetCalls still reads 3.
        var report = JsonSerializer.Deserialize<BevToolsPanel.BrowserReport>("""
            {"jsToDotNetCalls":3,"jsToDotNetUnlisted":1,"jsToDotNet":[
              {"method":"NotifyChange","args":1,"durationMs":4.5,"success":true,"ageMs":10},
              {"method":"OnPaneResized","args":1,"durationMs":2,"success":false,"ageMs":5}]}
            """, JsonSerializerOptions.Web)!;
        panel.InvokeAsync(() => panel.Instance.ReportBrowser(report));

        Assert.Equal(3, session.Browser.JsToDotNetCalls);
        var calls = session.Interop.Snapshot();
        Assert.All(calls, c => Assert.Equal(BevToolsJsInteropDirection.JsToDotNet, c.Direction));
        Assert.Equal(["NotifyChange", "OnPaneResized"], calls.Select(c => c.Identifier));
        Assert.Equal(4.5, calls[0].DurationMs);
        Assert.False(calls[1].Succeeded);
    }

    [Fact]
    public async Task Interop_calls_of_both_directions_are_on_the_timeline_and_a_failed_js_call_keeps_its_error()
    {
        var session = Arrange();
        var panel = Render<BevToolsPanel>();
        // WithBevToolsTracking wraps the bUnit runtime, so this .NET-to-JS call is recorded first,
        // at index 0.
        await JSInterop.JSRuntime.WithBevToolsTracking(session).InvokeVoidAsync("App.setTheme", "dark");
        var report = JsonSerializer.Deserialize<BevToolsPanel.BrowserReport>("""
            {"jsToDotNet":[{"method":"App.NoSuchMethod","args":0,"durationMs":3,"success":false,"error":"no such method","ageMs":5}]}
            """, JsonSerializerOptions.Web)!;
        await panel.InvokeAsync(() => panel.Instance.ReportBrowser(report));

        var calls = session.Interop.Snapshot();
        // The failure reported by the browser sits at index 1 and keeps its error text.
        Assert.Equal("no such method", calls[1].Error);
        // Each interop call links to its timeline event by TimelineEventId; Find's result is
        // nullable, hence the null-conditional reads.
        var events = calls.Select(c => session.Timeline.Find(c.TimelineEventId)).ToArray();
        Assert.Equal(["App.setTheme", "App.NoSuchMethod"], events.Select(e => e?.Title));
        Assert.All(events, e => Assert.Equal(BevToolsEventKind.JsInterop, e?.Kind));
        // The failed call's timeline event carries Error severity.
        Assert.Equal(BevToolsSeverity.Error, events[1]?.Severity);
    }

    /// <summary>
    /// Each page has a plain route and one with an optional leading culture segment.
    /// </summary>
    [Route("/")]
    [Route("{culture?}/")]
    public sealed class HomePage : ComponentBase;

    [Route("/sign-in")]
    [Route("{culture?}/sign-in")]
    public sealed class SignInPage : ComponentBase;
}
