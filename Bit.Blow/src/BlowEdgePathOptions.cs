namespace Bit.Blow;

/// <summary>
/// Fine-tunes an edge path's appearance. Only applies when <see cref="BlowEdge.Type"/> is not
/// <see cref="BlowEdgeType.SimpleBezier"/>.
/// </summary>
public sealed class BlowEdgePathOptions
{
    /// <summary>
    /// Controls how much the bezier edge bulges.
    /// </summary>
    public double? Curvature { get; set; }

    /// <summary>
    /// Rounds the corners of a <see cref="BlowEdgeType.SmoothStep"/> path, in pixels. Set 0 for
    /// sharp corners.
    /// </summary>
    public double? BorderRadius { get; set; }

    /// <summary>
    /// The distance, in pixels, the edge extends from a node before it may turn.
    /// </summary>
    public double? Offset { get; set; }

    /// <summary>
    /// Where a <see cref="BlowEdgeType.Step"/> edge turns between source and target, as a fraction
    /// of the way across.
    /// </summary>
    public double? StepPosition { get; set; }

    /// <summary>
    /// The radius, in pixels, of a self-loop edge (an edge whose source and target are the same
    /// node).
    /// </summary>
    public double? LoopRadius { get; set; }

    /// <summary>
    /// Returns a shallow copy of these options.
    /// </summary>
    public BlowEdgePathOptions Clone() => new()
    {
        Curvature = Curvature,
        BorderRadius = BorderRadius,
        Offset = Offset,
        StepPosition = StepPosition,
        LoopRadius = LoopRadius,
    };

    /// <summary>
    /// This compares option values rather than object identity. A cloned options object therefore
    /// counts as unchanged, so edge geometry built from it need not be recomputed.
    /// </summary>
    internal static bool SameValues(BlowEdgePathOptions? a, BlowEdgePathOptions? b)
    {
        // The reference check covers two cases: the same instance, and both arguments null. Two
        // nulls count as equal, meaning an edge whose options are missing on both sides is treated
        // as unchanged.
        if (ReferenceEquals(a, b))
        {
            // Skip the field-by-field comparison when both arguments point to the same object.
            return true;
        }

        // Exactly one null argument makes the result false, because a missing options object
        // differs from a present one even if all its fields are null. The nullable fields use
        // lifted ==, so null == null is true and null == 0 is false.
        return a is not null && b is not null &&
               a.Curvature == b.Curvature &&
               a.BorderRadius == b.BorderRadius &&
               a.Offset == b.Offset &&
               a.StepPosition == b.StepPosition &&
               a.LoopRadius == b.LoopRadius;
    }
}
