namespace Bit.Bonboarding;

/// <summary>
/// Where the popover goes: the side of the target it sits on, its rectangle, and where its arrow
/// points along the edge that faces the target.
/// </summary>
public sealed record BonboardingPlacementResult(
    BonboardingPlacementSide Side,
    BonboardingPlacementAlign Align,
    BonboardingRect Popover,
    bool ShowArrow,
    double ArrowOffset)
{
    /// <summary>The side as the CSS reads it from <c>data-bonboarding-side</c>.</summary>
    public string SideName => Side switch
    {
        BonboardingPlacementSide.Top => "top",
        BonboardingPlacementSide.Right => "right",
        BonboardingPlacementSide.Bottom => "bottom",
        BonboardingPlacementSide.Left => "left",
        _ => "center"
    };
}
