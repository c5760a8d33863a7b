namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// The topics a comparison table has rows for.
/// </summary>
public enum CompareTopic
{
    DoesWell,
    DayOne,
    Where,
    StopPaying,
    Platforms,
    Cost,
    Ai,
    GoingLive,
    Security,
    Leaving,
    Terms,
    Updates,
    /// <summary>
    /// How fast the product is; no subject has a row for it yet.
    /// </summary>
    Speed
}

/// <summary>
/// The topics where the product's own cell is marked with a check.
/// </summary>
public static class FabricTopic
{
    public const CompareTopic Speed = CompareTopic.Speed;
}
