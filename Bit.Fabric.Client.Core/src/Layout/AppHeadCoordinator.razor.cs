using Bit.Fabric.Shared.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Layout;

public partial class AppHeadCoordinator : ComponentBase
{
    /// <summary>
    /// True when the coordinator is already rendered inside the document head,
    /// so <c>AppHead</c> is rendered directly instead of through <c>HeadContent</c>.
    /// </summary>
    [Parameter] public bool InHead { get; set; }

    /// <summary>
    /// True only outside hybrid and standalone WebAssembly; then HeadContent carries just the
    /// page-head section outlet, not AppHead.
    /// </summary>
    private bool RenderedInHeadByServerWeb => !AppPlatform.IsBlazorHybrid && !AppPlatform.IsWasmStandalone;
}
