/*
 * An error boundary that reports whether it caught an exception, so its owner can re-key it and
 * retry rendering.
 */
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BlazorUI;

internal sealed class BitAiRendererErrorBoundary : ErrorBoundary
{
    /// <summary>
    /// True while a caught exception is still held and its error content is shown.
    /// </summary>
    internal bool HasFailed => CurrentException is not null;
}
