namespace Bit.Braretor;

public sealed partial class BraretorWhitesBlacksAdjustment
{
    // The clamped values arrive here; the same curve serves the three colour channels and alpha is kept.
    private BraretorWhitesBlacksAdjustment(float whites, float blacks, float[]? alpha)
        : base(Table(whites, blacks), Table(whites, blacks), Table(whites, blacks), alpha, "Whites and blacks")
    {
        Whites = whites;
        Blacks = blacks;
    }
}
