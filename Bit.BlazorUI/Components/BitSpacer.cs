namespace Bit.BlazorUI;

/// <summary>Takes the free space of a flex row or column.</summary>
public class BitSpacer : BitComponentBase
{
    protected override string RootElementClass => "bit-spc";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        builder.AddAttribute(8, "aria-hidden", "true");
        builder.CloseElement();
    }
}

/// <summary>A thin line between groups of content.</summary>
public class BitSeparator : BitComponentBase
{
    protected override string RootElementClass => "bit-sep";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        builder.AddAttribute(8, "role", "separator");
        builder.CloseElement();
    }
}
