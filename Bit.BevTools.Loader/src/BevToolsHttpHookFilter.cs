using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace Bit.BevTools;

/// <summary>
/// Tells apart the HTTP that BevTools sends for itself from the HTTP that the
/// loaded app sends. The panel's own sends run on the shared
/// <see cref="BevToolsHooks.BevToolsHttpMessageHandlerBuilder"/> and are not
/// reported as the app's outgoing HTTP calls. The app's sends are unchanged.
/// </summary>
internal sealed class BevToolsHttpHookFilter : IHttpMessageHandlerBuilderFilter
{
    /// <summary>
    /// Wraps the rest of the filter chain, so every named client pipeline built through it passes
    /// here before the next filter runs.
    /// </summary>
    public Action<HttpMessageHandlerBuilder> Configure(Action<HttpMessageHandlerBuilder> next)
    {
        return builder =>
        {
            // Only the builder named for BevTools' own HTTP gets the extra loader hook; every
            // other name goes straight on to the next filter unchanged.
            if (builder.Name == BevToolsHooks.BevToolsHttpMessageHandlerBuilder)
                BevToolsHooks.AddLoaderToBevToolsHttpMessageHandler(builder);

            // Always called, after the hook, so the filters registered after this one still see
            // every builder.
            next(builder);
        };
    }

    /// <summary>
    /// The hook in BevTools' own client pipeline: its sends run under <see cref="BevToolsHooks.BeginOwnWork"/>.
    /// </summary>
    internal sealed class RecordHook : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using (BevToolsHooks.BeginOwnWork())
                return await base.SendAsync(request, cancellationToken);
        }
    }
}
