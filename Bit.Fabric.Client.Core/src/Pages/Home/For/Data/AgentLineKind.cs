namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>
/// What a line of an agent's page tells about: the agent itself, its instructions, skills or tools.
/// </summary>
public enum AgentLineKind
{
    Agent,
    Instructions,
    Skills,
    Tools
}
