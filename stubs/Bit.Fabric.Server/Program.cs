// Stand-in for the Fabric server the Bit.Fabric client calls (its own server is not part of this
// project). It answers the 11 controller interfaces of Bit.Fabric.Shared at api/v1/{Controller}/{Action},
// the attachments, the exports and the SignalR hub, keeping everything in memory and computing each
// answer from what it was sent: projects it watches are fetched over HTTP (addresses on this machine
// only), sign-in knows one configured test user (TestUser in appsettings.json), and the licence
// endpoint always refuses. Status pages are followed by web push (PublicStatus/Follow): the followers
// are kept and what posts tell them is recorded, but no push is sent, as the browsers' push services
// are outside this project. Start: dotnet run --project stubs/Bit.Fabric.Server (listens on Urls,
// http://127.0.0.1:5100 by default); point the app at it with ServerAddress=http://127.0.0.1:5100/.
using Bit.Fabric.Server;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSharedProjectServices(builder.Configuration);
builder.Services.AddAuthentication(BearerHandler.SchemeName)
    .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, BearerHandler>(BearerHandler.SchemeName, null);
builder.Services.AddControllers();
builder.Services.AddCors(o => o.AddPolicy(Bit.Fabric.Server.Controllers.PublicStatusController.PolicyName, p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
builder.Services.AddHttpClient(ProjectMonitor.ClientName, client => client.Timeout = TimeSpan.FromSeconds(10));
builder.Services.AddSingleton<FabricStore>();
builder.Services.AddSingleton<AppTokens>();
builder.Services.AddSingleton<ProjectMonitor>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<ProjectMonitor>());
// The chat's attachments travel inline in the request (up to 10 MB a file, base64).
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 64 * 1024 * 1024);
// The AI chat's stand-in model (AiChatHub.cs).
builder.Services.AddSingleton<AiChatStandIn>();

var app = builder.Build();

// The errors the app explains to the user go back as problem details (title), with the status
// the app's ExceptionDelegatingHandler turns into the same exception again.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (KnownException exp) when (context.Response.HasStarted is false)
    {
        var status = exp switch
        {
            UnauthorizedException => StatusCodes.Status401Unauthorized,
            ResourceNotFoundException => StatusCodes.Status404NotFound,
            ConflictException => StatusCodes.Status409Conflict,
            RefusedException => StatusCodes.Status403Forbidden,
            _ => StatusCodes.Status400BadRequest,
        };
        await Results.Problem(title: exp.Message, statusCode: status).ExecuteAsync(context);
    }
});

app.UseCors();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

// The app's hub (AppHubConnection), over which the AI chat streams.
app.MapHub<AiChatHub>("/api/v1/app-hub");

app.Run();

public partial class Program;
