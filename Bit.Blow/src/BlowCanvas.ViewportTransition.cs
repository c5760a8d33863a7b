/*
 * Adds two private helper types to the canvas: a transition pairing a target viewport with its own
 * cancellation source, and a record holding node id, handle id, handle type, position and anchor
 * point.
 */
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
using System.Threading;

namespace Bit.Blow;

public partial class BlowCanvas : IBlowContext, IAsyncDisposable
{
    private sealed class ViewportTransition
    {
        public ViewportTransition(BlowViewport target)
        {
            Target = target;
            // Each transition creates its own source, so cancelling one leaves other transitions'
            // tokens untouched.
            Cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Target can be reassigned while Cts stays fixed, so the destination can change without
        /// replacing the token source.
        /// </summary>
        public BlowViewport Target { get; set; }
        public CancellationTokenSource Cts { get; }
    }

    private sealed partial record ConnectionSource(string NodeId, string HandleId, BlowHandleType Type, BlowPosition Position, BlowXYPosition Anchor);
}
