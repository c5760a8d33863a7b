using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>The app's service registrations, as the services tab shows them.</summary>
public sealed class BevToolsServiceGraph(IReadOnlyList<ServiceDescriptor> descriptors)
{
    public IReadOnlyList<ServiceDescriptor> Descriptors { get; } = descriptors;
}
