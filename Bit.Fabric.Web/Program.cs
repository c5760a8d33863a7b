using Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;
using Bit.Fabric.Web.Components;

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

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/error", createScopeForErrors: true);
}

// The request culture follows the culture prefix of the address.
app.UseAppCulture();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
