namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>
/// One piece of the build's cost: what the builder pays, and what the platform pays and to whom.
/// </summary>
public sealed record AppPricingCostLine(
    string Kind,
    string Label,
    string BuilderAmount,
    string BuilderNote,
    string FabricAmount,
    string FabricPaidTo);
