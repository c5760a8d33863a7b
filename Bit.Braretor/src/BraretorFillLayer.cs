using System;
using System.Numerics;
using System.Text;
using static System.String;

namespace Bit.Braretor;

/// <summary>
/// A <see cref="BraretorLayer"/> that covers the whole image in one <see cref="Color"/>, at the layer's
/// <see cref="BraretorLayer.Opacity"/>, <see cref="BraretorLayer.BlendMode"/> and <see cref="BraretorLayer.Mask"/>.
/// </summary>
public sealed record BraretorFillLayer : BraretorLayer
{
    /// <summary>
    /// The parameter shares the property's name, so the assignment needs this. to reach the
    /// property.
    /// </summary>
    public BraretorFillLayer(BraretorRgba32 Color)
    {
        this.Color = Color;
    }

    public BraretorRgba32 Color { get; }

    public override string Kind => "Fill";

    /// <summary>Blends <see cref="Color"/> into every row of <paramref name="target"/>.</summary>
    protected internal override void CompositeCore(BraretorImageBuffer target, BraretorOperationContext context)
    {
        // Every pixel is the same color, so this one row is handed to BlendRows for every y.
        var row = new BraretorRgba32[target.Width];
        row.AsSpan().Fill(Color);
        BlendRows(target, target.Bounds, context, _ => row, mixForSourceOver: false);
    }

    /// <returns><see langword="this"/>, because a fill is the same at every scale.</returns>
    protected override BraretorLayer ScaleCore(double scale) => this;

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The base method returns true only when it wrote members, so the separator goes in only
        // then.
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append("Color = "); builder.Append(Color);
        return true;
    }

    /// <returns><see langword="true"/> when invisible and non-<see cref="BraretorLayer.BlendMode">Copy</see>, since copying still stamps out transparency.</returns>
    public override bool IsNoOp => base.IsNoOp || (Color.A is 0 && BlendMode is not BraretorBlendMode.Copy);
}
