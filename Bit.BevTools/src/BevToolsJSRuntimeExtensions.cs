/*
 * Extension that wraps a JS runtime in BevTools tracking for a given session.
 */
using Microsoft.JSInterop;

namespace Bit.BevTools;

public static class BevToolsJSRuntimeExtensions
{
    public static IJSRuntime WithBevToolsTracking(this IJSRuntime jsRuntime, BevToolsSession session)
    {
        ArgumentNullException.ThrowIfNull(jsRuntime);
        ArgumentNullException.ThrowIfNull(session);

        // A disabled session returns the original runtime unwrapped.
        if (!session.IsEnabled)
        {
            return jsRuntime;
        }

        return BevToolsTrackingJSRuntime.Create(jsRuntime, session);
    }
}
