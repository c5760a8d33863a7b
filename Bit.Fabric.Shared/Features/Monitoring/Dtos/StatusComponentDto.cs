using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A part of the app shown on the status page: its name per language and the checks behind it.
/// </summary>
public class StatusComponentDto
{
    public Guid Id { get; set; }

    public Dictionary<string,string> Name { get; set; } = [];

    public string[] CheckKeys { get; set; } = [];

    public bool IsShown { get; set; }
}
