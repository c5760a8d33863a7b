/*
 * Immutable records holding the cost comparison data: sources, steps and bars.
 */
namespace Bit.Fabric.Client.Core.Components.Pages.Home;

public sealed record AppCostSource(string Id, string Name, string Url, string? PublishedOn = null);

public sealed record AppCostStep(string Icon, string Title, string Text);

public sealed record AppCostBar(string Model, string Setting, string Figure, double Width, bool IsStronger)
{
    /// <summary>
    /// Share starts equal to Width unless an initializer sets it separately.
    /// </summary>
    public double Share { get; init; } = Width;
}
