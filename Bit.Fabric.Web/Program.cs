using Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;
using Bit.Fabric.Web.Components;
using Microsoft.AspNetCore.Rewrite;

var builder = WebApplication.CreateBuilder(args);

// The parts' _content/<Assembly>/ files are served from the build output in every environment.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddCascadingAuthenticationState();

builder.Services.AddClientCoreProjectServices(builder.Configuration);

// The app's calls go to the Fabric server (ServerAddress) through the app's handler chain.
builder.Services.AddScoped(sp => new HttpClient(sp.GetRequiredService<HttpMessageHandlersChainFactory>().Invoke(null))
{
    BaseAddress = new Uri(builder.Configuration.GetServerAddress() ?? "http://127.0.0.1:5100/")
});

// Belemetry:Receivers points the telemetry exporters at the stand-in receivers (stubs/Bit.Belemetry.Receivers).
if (builder.Configuration["Belemetry:Receivers"] is { Length: > 0 } receivers)
{
    builder.Services.Configure<Bit.Belemetry.BelemetryOptions>(o =>
    {
        o.Server.CollectDotnetTelemetry = true;
        // A send that fails is kept on disk and retried.
        o.Server.Features |= Bit.Belemetry.BelemetryFeatures.Persistence;
        o.AddOtlpExporter(receivers, e => e.Protocol = Bit.Belemetry.BelemetryOtlpProtocol.HttpJson);
        o.AzureMonitorExporters.Add(new() { ConnectionString = $"InstrumentationKey=00000000-0000-0000-0000-000000000001;IngestionEndpoint={receivers}/" });
        o.AddSentryExporter(receivers.Replace("http://", "http://publickey@") + "/1");
    });
}

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/error", createScopeForErrors: true);
}

// The request culture follows the culture prefix of the address.
app.UseAppCulture();
app.UseAntiforgery();
// The public status page loads /status-follow.js (015's wwwroot) and registers its service worker beside it, at the root.
app.UseRewriter(new RewriteOptions().AddRewrite(@"^(status-follow(-sw)?\.js)$", "_content/Bit.Fabric.Client.Core/$1", skipRemainingRules: true));
app.MapStaticAssets();
// The Markdown copies of the pages (/pricing.md, /cost.md, /cli.md) that the pages link in their head.
app.MapAppMarkdown();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
