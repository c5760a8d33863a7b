using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Bmotion;

/// <summary>
/// Settings for every <see cref="Bmotion"/> inside it.
/// </summary>
public class BmotionConfig : ComponentBase
{
    /// <summary>Skips the movement and shows each end look at once; null follows the browser's reduced-motion setting.</summary>
    [Parameter] public bool? ReducedMotion { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<BmotionConfig>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", ChildContent);
        builder.CloseComponent();
    }
}
