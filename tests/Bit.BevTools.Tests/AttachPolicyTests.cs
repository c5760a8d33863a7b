/*
 * Checks when the developer tools may attach in a host that serves many users, and that each
 * circuit keeps its own records. Loader builds services for a given environment, registers the
 * loader with the test's options, resolves it from a new scope and hands that scope back so the
 * test can look at the session too. The policy test walks the production steps in order: refused
 * by default, still refused with AllowInMultiUserHost but no Authorize, openable but denied when
 * Authorize returns false, and open when it returns true.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Bit.BevTools.Tests;

/// <summary>A Blazor Server process serves many users: the tools open only in Development, or as the loader's options allow.</summary>
public class AttachPolicyTests
{
    private static BevToolsLoader Loader(string environment, Action<BevToolsLoaderOptions> configure, out IServiceProvider scope)
    {
        var services = TestHost.Services(environment);
        services.AddBitBevToolsLoaderServices(configure);
        // The loader is resolved from a scope, as a circuit would be; the last test shows that
        // each scope gets its own session.
        scope = services.BuildServiceProvider().CreateScope().ServiceProvider;
        return scope.GetRequiredService<BevToolsLoader>();
    }

    [Fact]
    public void Development_registers_the_tools_at_startup()
    {
        var loader = Loader(Environments.Development, o => o.ShowBadge = false, out var scope);

        Assert.True(loader.CanOpen);
        Assert.True(loader.IsActive);
        var session = scope.GetRequiredService<BevToolsSession>();
        Assert.True(session.IsEnabled);
        Assert.False(session.Options.Ui.ShowBadge);
    }

    [Fact]
    public async Task Production_refuses_unless_allowed_and_authorized()
    {
        var refused = Loader(Environments.Production, _ => { }, out var scope);
        Assert.False(refused.CanOpen);
        // OpenAsync returns false instead of throwing, and Problem names the option that is
        // missing.
        Assert.False(await refused.OpenAsync());
        Assert.Contains("AllowInMultiUserHost", refused.Problem);
        // GetService is used because a refused loader may leave no session registered, and a
        // missing session also counts as off.
        Assert.False(scope.GetService<BevToolsSession>()?.IsEnabled ?? false);

        var halfway = Loader(Environments.Production, o => o.AllowInMultiUserHost = true, out _);
        Assert.False(halfway.CanOpen);
        Assert.Contains("Authorize", halfway.Problem);

        var denied = Loader(Environments.Production, o => { o.AllowInMultiUserHost = true; o.Authorize = _ => ValueTask.FromResult(false); }, out _);
        Assert.True(denied.CanOpen);
        Assert.False(await denied.OpenAsync());
        Assert.Contains("did not accept", denied.Problem);

        var allowed = Loader(Environments.Production, o => { o.AllowInMultiUserHost = true; o.Authorize = _ => ValueTask.FromResult(true); }, out _);
        Assert.True(await allowed.OpenAsync());
        Assert.True(allowed.IsActive);
        Assert.Null(allowed.Problem);
    }

    [Fact]
    public void Registration_outside_Development_leaves_the_session_off()
    {
        var services = TestHost.Services(Environments.Production);
        services.AddBitBevToolsServices();
        var session = services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<BevToolsSession>();

        Assert.False(session.IsEnabled);
        // EnabledReason names the environment that kept the session off.
        Assert.Contains("Production", session.Registry.EnabledReason);
    }

    [Fact]
    public async Task With_two_circuits_open_each_records_its_own_logs_errors_and_requests()
    {
        var services = TestHost.Services(Environments.Development);
        services.AddBitBevToolsServices(o => o.Enabled = true);
        services.AddScoped(_ => new HttpClient(new Answer()));
        var root = services.BuildServiceProvider();
        // Two scopes from one root provider play the part of two circuits.
        var (a, b) = (root.CreateScope().ServiceProvider, root.CreateScope().ServiceProvider);
        var (sessionA, sessionB) = (a.GetRequiredService<BevToolsSession>(), b.GetRequiredService<BevToolsSession>());
        // Task.Run makes each note inside a child execution context, which does not flow back into
        // the test's own code.
        await Task.Run(() => BevToolsSessionResolver.NoteCurrentContext(sessionA));
        await Task.Run(() => BevToolsSessionResolver.NoteCurrentContext(sessionB));
        // Only circuit A's HttpClient is instrumented, and it reports to sessionA.
        BevToolsRuntimeAttacher.AttachHttpClient(a, sessionA, null);

        // A UI event of circuit A: the app logs the exception its handler caught.
        var inbound = new BevToolsCircuitHandler(a).CreateInboundActivityHandler(_ =>
        {
            // The log is written inside A's inbound activity handler, so it and its exception must
            // land in sessionA, even though sessionB was noted last.
            a.GetRequiredService<ILogger<AttachPolicyTests>>().LogError(TestHost.Thrown("wrong password"), "Sign-in failed");
            return Task.CompletedTask;
        });
        // The handler is called with null!, which the test's delegate ignores.
        await inbound(null!);
        await a.GetRequiredService<HttpClient>().GetAsync("http://127.0.0.1/api/v1/Identity/SignIn");

        // Circuit A holds one log, one error and one request, and circuit B holds no logs.
        Assert.Single(sessionA.Logs.Snapshot());
        Assert.Single(sessionA.Errors.Snapshot());
        Assert.Single(sessionA.Http.Snapshot());
        Assert.Empty(sessionB.Logs.Snapshot());
    }

    /// <summary>
    /// Replies 200 to every request without touching the network.
    /// </summary>
    private sealed class Answer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
    }
}
