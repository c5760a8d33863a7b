/*
 * Renders a loading indicator as an element with role Role. It contains an aria-hidden box of
 * ChildCount spans for the animation, plus a visible label or hidden "Loading" text. Subclasses
 * supply only their root class and their child count.
 */
namespace Bit.BlazorUI;

/// <summary>The shared parts of the loading indicators: a labelled status element with animated children.</summary>
public abstract class BitLoadingBase : BitComponentBase
{
    [Parameter] public BitLoadingClassStyles? Classes { get; set; }
    [Parameter] public BitColor? Color { get; set; }
    [Parameter] public bool Inline { get; set; }
    [Parameter] public string? Label { get; set; }
    /// <summary>
    /// The default role is status; callers can replace it.
    /// </summary>
    [Parameter] public string Role { get; set; } = "status";
    [Parameter] public BitSize? Size { get; set; }
    [Parameter] public BitLoadingClassStyles? Styles { get; set; }

    /// <summary>
    /// The number of animated spans rendered; each subclass fixes it.
    /// </summary>
    protected abstract int ChildCount { get; }

    protected override void RegisterCssClasses()
    {
        // Size falls back to Medium and Color to Primary, so the root always has size and color
        // classes.
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => $"bit-ldn bit-ldn-{Lower(Size ?? BitSize.Medium)} bit-clr-{Lower(Color ?? BitColor.Primary)}")
                    .Register(() => Inline ? "bit-ldn-inl" : null);
    }

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, Inline ? "span" : "div");
        builder.AddAttribute(8, "role", Role);
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", Join("bit-ldn-cnt", Classes?.Container));
        builder.AddAttribute(11, "aria-hidden", "true");
        for (var i = 0; i < ChildCount; i++)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", Join("bit-ldn-chd", Classes?.Child));
            // Each span carries its index as a CSS variable, from 0 to ChildCount - 1, so styles
            // can tell the children apart.
            builder.AddAttribute(14, "style", $"--bit-ldn-i:{i}");
            builder.CloseElement();
        }
        builder.CloseElement();
        // A visible Label is used when present. The hidden "Loading" text is added only when there
        // is neither a Label nor an AriaLabel, so the status is always named but not twice.
        if (Label.HasValue(true))
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", Join("bit-ldn-lbl", Classes?.Label));
            builder.AddContent(17, Label);
            builder.CloseElement();
        }
        else if (AriaLabel is null)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", Join("bit-sr", Classes?.ScreenReaderText));
            builder.AddContent(20, "Loading");
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

public class BitBouncingDotsLoading : BitLoadingBase
{
    protected override string RootElementClass => "bit-bdl";
    protected override int ChildCount => 3;
}

public class BitEllipsisLoading : BitLoadingBase
{
    protected override string RootElementClass => "bit-ell";
    protected override int ChildCount => 4;
}

public class BitRingLoading : BitLoadingBase
{
    protected override string RootElementClass => "bit-rgl";
    protected override int ChildCount => 1;
}

public class BitRollingSquareLoading : BitLoadingBase
{
    protected override string RootElementClass => "bit-rsl";
    protected override int ChildCount => 1;
}

public class BitLoadingClassStyles
{
    public string? Root { get; set; }
    public string? Container { get; set; }
    public string? Child { get; set; }
    public string? Label { get; set; }
    public string? ScreenReaderText { get; set; }
}
