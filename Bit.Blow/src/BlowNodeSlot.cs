using Microsoft.AspNetCore.Components;

namespace Bit.Blow;

/// <summary>
/// The node template used when the canvas is given none: the built-in <see cref="BlowDefaultNode"/>.
/// </summary>
internal static class BlowNodeSlot
{
    public static readonly RenderFragment<BlowNode> DefaultContent = node => builder =>
    {
        builder.OpenComponent<BlowDefaultNode>(0);
        builder.AddComponentParameter(1, nameof(BlowDefaultNode.Node), node);
        builder.CloseComponent();
    };
}

/// <summary>
/// The CSS class suffix of a panel position, as in <c>bit-blow-attribution-bottom-right</c>.
/// </summary>
internal static class BlowPanelPositionClass
{
    public static string For(BlowPanelPosition position) => position switch
    {
        BlowPanelPosition.TopLeft => "top-left",
        BlowPanelPosition.TopCenter => "top-center",
        BlowPanelPosition.TopRight => "top-right",
        BlowPanelPosition.BottomLeft => "bottom-left",
        BlowPanelPosition.BottomCenter => "bottom-center",
        _ => "bottom-right",
    };
}
