/*
 * A model's name, maker, value and text, plus its sources.
 */
namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

public sealed record AgentModel(string Name, string Maker, string Value, string Text, params string[] Sources);
