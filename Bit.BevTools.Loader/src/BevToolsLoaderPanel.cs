using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BevTools;

/// <summary>
/// Draws BevTools' own panel on this circuit once <see cref="BevToolsLoader"/>
/// has opened it, and nothing before.
/// </summary>
public sealed class BevToolsLoaderPanel : ComponentBase, IDisposable
{
    [Inject] private BevToolsLoader Loader { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Redraws on every finished open attempt, so the panel appears or vanishes without a
        // parent rerender.
        Loader.Changed += OnLoaderChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Null when not active or not authorized, in which case nothing is drawn.
        var panelType = Loader.PanelType;
        if (panelType is not null)
        {
            builder.OpenComponent(0, panelType);
            builder.CloseComponent();
        }
    }

    private void OnLoaderChanged()
        => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Without this the scoped loader would keep the disposed component alive and keep
        // rendering it.
        Loader.Changed -= OnLoaderChanged;
    }
}
