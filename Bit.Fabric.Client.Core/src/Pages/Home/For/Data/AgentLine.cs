namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>One capability row of an agent page, with the sources it is
/// sourced from. <see cref="Code"/> optionally carries a code form of the
/// Label.</summary>
public sealed record AgentLine(AgentLineKind Kind, string Label, string Text, string[] Sources, string? Code = null);
