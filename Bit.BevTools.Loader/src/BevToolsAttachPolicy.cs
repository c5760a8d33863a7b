using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Bit.BevTools;

internal static class BevToolsAttachPolicy
{
    /// <summary>
    /// Whether BevTools may be loaded and attached on this host, with why or why not.
    /// <para>
    /// A multi user host (Blazor Server, or Blazor WebAssembly prerendered from
    /// it) would put server side objects in front of whoever opened the panel.
    /// So such a host allows it only in the Development environment, or with
    /// both <see cref="BevToolsLoaderOptions.AllowInMultiUserHost"/> and
    /// <see cref="BevToolsLoaderOptions.Authorize"/>.
    /// </para>
    /// </summary>
    public static (bool CanBeAttached, string Detail) Resolve(IServiceProvider services, bool multiUserHost, bool allowInMultiUserHost, bool authorizes, string howToAllow)
    {
        // A single user process may always attach: whoever opens the panel sees only their own
        // objects.
        if (multiUserHost is false)
            return (true, "this process serves one user.");

        var environment = services.GetService<IHostEnvironment>();
        // Development allows it regardless of the two options.
        if (environment is not null && environment.IsDevelopment())
            return (true, $"this process serves many users, and IHostEnvironment reports '{environment.EnvironmentName}'.");

        if (allowInMultiUserHost && authorizes)
            return (true, "this process serves many users, which BevToolsLoaderOptions.AllowInMultiUserHost allows to whoever BevToolsLoaderOptions.Authorize accepts.");

        // Say which of the two options is missing, because that is what most
        // people reading this need to know.
        var cause = $"this process serves many users (IHostEnvironment reports '{environment?.EnvironmentName ?? "nothing"}'), and the panel would show whoever opens it the server side objects of their circuit.";

        // Tells apart having only AllowInMultiUserHost from having neither, so the reason names
        // what is missing.
        return allowInMultiUserHost
            ? (false, $"{cause} BevToolsLoaderOptions.AllowInMultiUserHost needs BevToolsLoaderOptions.Authorize too, to decide who may open it.")
            : (false, $"{cause} {howToAllow}");
    }
}
