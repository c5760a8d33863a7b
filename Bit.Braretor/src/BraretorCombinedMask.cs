using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Two masks joined into one by set arithmetic on their coverage, as chosen
/// by <see cref="Mode"/>.
/// </summary>
/// <remarks>
/// <para>
/// The join itself is set arithmetic on coverage, so a hard-edged first shape
/// is joined hard, a feathered one feathered.
/// </para>
/// </remarks>
public sealed record BraretorCombinedMask : BraretorMask
{

    /// <summary>
    /// Joins <paramref name="First"/> and <paramref name="Second"/> per
    /// <paramref name="Mode"/>.
    /// </summary>
    public BraretorCombinedMask(BraretorMask First, BraretorMask Second, BraretorMaskCombineMode Mode)
    {
        this.Mode = Mode;
        // Mode is stored before the null checks, but a thrown exception leaves no object, so the
        // order has no effect.
        this.First = First ?? throw new ArgumentNullException(nameof(First));
        this.Second = Second ?? throw new ArgumentNullException(nameof(Second));
    }

    /// <summary>How the two operands' coverages join.</summary>
    public BraretorMaskCombineMode Mode { get; }

    /// <summary>The first operand.</summary>
    public BraretorMask First { get => field; init => field = value; }

    /// <summary>The second operand.</summary>
    public BraretorMask Second { get => field; init => field = value; }

    /// <inheritdoc/>
    public override string Kind => "Combined";

    private protected override bool DrawsWindows => true;

    // A combination with no feather, inversion or reduced opacity of its own
    // can be flattened into the combination that holds it.
    private bool IsPlain => Feather < 0.05f && !Inverted && Opacity >= 1f;

    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        // Walk down the chain of plain combinations on the left, render the
        // innermost first operand once, then join each second operand in turn.
        var rememberedLeft = new Stack<BraretorCombinedMask>();
        rememberedLeft.Push(this);
        var leftest = First;
        // Only plain nested masks are flattened; one with its own feather, inversion or opacity
        // must render through its own RenderInto so those effects apply.
        while (leftest is BraretorCombinedMask nested && nested.IsPlain)
        {
            rememberedLeft.Push(nested);
            leftest = nested.First;
        }

        // The innermost first operand renders straight into the target, so no extra buffer is
        // allocated for it.
        leftest.RenderInto(target, context);

        // The stack pops innermost first, so joins run left to right, matching the nesting order.
        while (rememberedLeft.TryPop(out var layer))
        {
            context.Operation.ThrowIfCancellationRequested();
            // Each second operand needs its own buffer, disposed after it is combined into the
            // target.
            using var second = layer.Second.RenderWindow(context.Size, context.Window, context.Source, context.Operation);
            target.Combine(second, layer.Mode);
        }
    }

    public override RectangleF? GetCoverageBounds(Size size)
    {
        var a = First.GetAffectedBounds(size);
        var b = Second.GetAffectedBounds(size);

        switch (Mode)
        {
            case BraretorMaskCombineMode.Intersect:
                // `Rectangle.Intersect` leaves an empty rectangle when the two do not overlap.
                a.Intersect(b);
                return a;
            case BraretorMaskCombineMode.Subtract:
                // Subtraction can only remove coverage, so the first operand's bounds are an upper
                // bound.
                return a;
            default:
                // An empty side is skipped because a union with an empty rectangle at the origin
                // would stretch the bounds to include the origin.
                if (a.IsEmptyArea()) return b;
                if (b.IsEmptyArea()) return a;
                return RectangleF.Union(a, b);
        }
    }

    public override BraretorMask ForScale(double scale)
        => scale == 1
            ? this
            : this with
            {
                First = First.ForScale(scale),
                Second = Second.ForScale(scale),
                Feather = (float)(Feather * scale)
            };

    public override BraretorMask Transform(Matrix3x2 matrix)
        => matrix.IsIdentity
            ? this
            : this with
            {
                First = First.Transform(matrix),
                Second = Second.Transform(matrix),
                Feather = Feather * BraretorAffineParts.Of(matrix).Scale
            };
}
