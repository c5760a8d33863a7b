namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>An agent's cost entry. Value is the short table term
/// ("Metered via API key"), Text the longer sentence, Sources its
/// [n] markers.</summary>
public sealed record AgentCost(string Value, string Text, params string[] Sources);
