namespace Bit.Braretor;

/// <summary>
/// Lifts or crushes the top end of the tonal range (whites) and the bottom end (blacks), anchored at opposite ends of the tone curve so each control has a sensible effect range. <c>0</c> is neutral.
/// </summary>
public sealed partial class BraretorWhitesBlacksAdjustment : BraretorCurveOperation
{
    public BraretorWhitesBlacksAdjustment(float whites, float blacks) : this(Clamp(whites), Clamp(blacks), null) { }

    public float Whites { get; }
    public float Blacks { get; }
    public override bool IsIdentity => Whites == 0 && Blacks == 0;

    /// <summary>
    /// NaN becomes 0, which is neutral.
    /// </summary>
    private static float Clamp(float value) => float.IsNaN(value) ? 0f : Math.Clamp(value, -1f, 1f);

    /// <summary>
    /// The whites term starts above 0.4 and reaches +0.25·whites at 1. The blacks term is full at 0
    /// and gone by 0.6.
    /// </summary>
    private static float[] Table(float whites, float blacks)
        => BuildTable(v => v + .25f * whites * BraretorColorMath.SmoothStep(.4f, 1, v) + .25f * blacks * (1 - BraretorColorMath.SmoothStep(0, .6f, v)));
}
