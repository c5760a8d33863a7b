namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>One numbered setup step of an agent page.
/// Title and Text can carry [n] markers resolved against
/// Sources; <see cref="Code"/> optionally carries a code snippet.</summary>
public sealed record AgentStep(string Title, string Text, string[] Sources = null, string? Code = null)
{
    public string[] Sources { get; init; } = Sources ?? [];
}
