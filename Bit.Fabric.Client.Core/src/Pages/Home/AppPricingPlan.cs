namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>
/// One pricing plan: who it is for, what it costs and over which period, and what it includes.
/// </summary>
public sealed record AppPricingPlan(
    string Name,
    string Audience,
    string Price,
    string Period,
    string Note,
    string[] Includes,
    bool IsHighlighted = false);
