using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A run of per-pixel operations done in one pass over the image. The executor maps a leading run
/// of channel-separable stages and a trailing run of curves through lookup tables and computes the
/// stages between in floating point.
/// </summary>
public sealed class BraretorFusedPointOperation : BraretorPointOperation
{
    public BraretorFusedPointOperation(IReadOnlyList<BraretorPointOperation> stages)
    {
        ArgumentNullException.ThrowIfNull(stages);
        if (stages.Count == 0) throw new ArgumentException("A fused operation needs at least one stage.", nameof(stages));
        Stages = stages.ToArray();

        var prefix = 0;
        while (prefix < Stages.Count && Stages[prefix].IsChannelSeparable) prefix++;
        var suffix = Stages.Count;
        while (suffix > prefix && Stages[suffix - 1] is BraretorCurveOperation) suffix--;
        // When every stage is separable the whole run is one table (IsChannelSeparable), so the
        // prefix/suffix split only matters for mixed runs.
        SeparablePrefixLength = prefix;
        CurveSuffixStart = suffix;
    }

    public IReadOnlyList<BraretorPointOperation> Stages { get; }

    /// <summary>How many leading stages are channel-separable (tabulated as floats per code).</summary>
    public int SeparablePrefixLength { get; }

    /// <summary>The first of the trailing curve stages applied to the stored bytes; Stages.Count when none.</summary>
    public int CurveSuffixStart { get; }

    public override string Name => string.Join(" + ", Stages.Select(static s => s.Name));

    public override bool IsIdentity => Stages.All(static s => s.IsIdentity);

    internal override bool IsChannelSeparable => Stages.All(static s => s.IsChannelSeparable);

    public override bool CanProcessRowsConcurrently => Stages.All(static s => s.CanProcessRowsConcurrently);

    public override void ProcessRow(Span<Vector4> pixels) => ProcessRowRange(0, Stages.Count, pixels, false);

    /// <summary>
    /// Runs the stages [start, end) over the row. Each stage's output is clamped to 0..1 before the
    /// next, as storing it to bytes would; <paramref name="probe"/> marks a 256-code tabulation run.
    /// </summary>
    internal void ProcessRowRange(int start, int end, Span<Vector4> pixels, bool probe)
    {
        for (var stage = start; stage < end; stage++)
        {
            Stages[stage].ProcessRow(pixels);
            if (stage < end - 1 || probe)
            {
                for (var i = 0; i < pixels.Length; i++) pixels[i] = Vector4.Clamp(pixels[i], Vector4.Zero, Vector4.One);
            }
        }
    }

    public override IBraretorImageOperation ForScale(double scale) => this;

    public override BraretorPointOperation? TryFuse(BraretorPointOperation next) =>
        next is BraretorFusedPointOperation fused
            ? new BraretorFusedPointOperation([.. Stages, .. fused.Stages])
            : new BraretorFusedPointOperation([.. Stages, next]);
}
