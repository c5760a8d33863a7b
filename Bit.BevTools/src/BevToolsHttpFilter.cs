using Microsoft.Extensions.Http;

namespace Bit.BevTools;

/// <summary>
/// When HTTP tracking is enabled, adds the session handler in front of every client's additional
/// handlers and the message-tracing handler (<see cref="BevToolsHttpMessageHandler"/>) after them, for
/// clients built through <c>IHttpClientFactory</c>.
/// </summary>
internal sealed class BevToolsHttpFilter(BevToolsOptions options, BevToolsRegistry registry) : IHttpMessageHandlerBuilderFilter
{
    public Action<HttpMessageHandlerBuilder> Configure(Action<HttpMessageHandlerBuilder> next)
        => builder =>
        {
            // Runs the rest of the pipeline first, so handlers added by other filters are already
            // in the list when these two are placed around them.
            next(builder);
            // Checked once per handler chain when the chain is built. Chains built earlier stay as
            // they were.
            if (registry.IsEnabled && options.TrackHttp)
            {
                // Index 0 makes the session handler the outermost one.
                builder.AdditionalHandlers.Insert(0, new BevToolsHttpSessionHandler());
                builder.AdditionalHandlers.Add(new BevToolsHttpMessageHandler(options));
            }
        };
}
