using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>The app's service registrations, as the services tab shows them.</summary>
public sealed class BevToolsServiceGraph
{
    /// <param name="descriptors">The collection's registrations, or <see langword="null"/> when it was not captured.</param>
    public BevToolsServiceGraph(IReadOnlyList<ServiceDescriptor>? descriptors)
    {
        IsCaptured = descriptors is not null;
        Descriptors = descriptors ?? [];
        var services = Descriptors.Select((d, i) => new BevToolsServiceInfo(d, i)).ToList();
        Services = services;

        // The last registration of a type (and key) is the one the container resolves.
        var winners = new Dictionary<(Type, object?), BevToolsServiceInfo>();
        foreach (var service in services)
        {
            var key = (service.ServiceType, service.Descriptor.ServiceKey);
            if (winners.TryGetValue(key, out var earlier))
                earlier.IsShadowed = true;
            winners[key] = service;
        }

        foreach (var service in services)
        {
            if (service.Descriptor.ImplementationType is not { } implementation || service.IsKeyed && implementation.IsGenericTypeDefinition)
                continue;
            foreach (var parameter in LongestConstructor(implementation)?.GetParameters() ?? [])
            {
                var type = parameter.ParameterType;
                if (type == typeof(IServiceProvider) || type == typeof(IServiceScopeFactory))
                    continue;
                // IEnumerable<T> takes every registration of T, none included.
                var many = type.IsConstructedGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>);
                var wanted = many ? type.GetGenericArguments()[0] : type;
                var found = Find(winners, wanted);
                if (found is not null)
                {
                    service.DependencyList.Add(found);
                    found.ConsumerList.Add(service);
                }
                else if (!many && !parameter.HasDefaultValue)
                    service.UnresolvedList.Add(BevToolsTypeNames.Short(type));
            }
        }

        var findings = new List<BevToolsDiagnostic>();
        foreach (var service in services.Where(s => !s.IsShadowed))
        {
            foreach (var dependency in service.Dependencies.Where(d => service.Lifetime == ServiceLifetime.Singleton && d.Lifetime == ServiceLifetime.Scoped))
            {
                findings.Add(new BevToolsDiagnostic
                {
                    RuleId = "di.captive-dependency",
                    Title = $"Singleton {service.ServiceTypeName} holds scoped {dependency.ServiceTypeName}",
                    Evidence = $"{service.ImplementationName} takes {dependency.ServiceTypeName} in its constructor; the first scope's instance lives as long as the process.",
                    Suggestion = "Make the consumer scoped, or resolve the dependency per use from an IServiceScopeFactory.",
                    Fingerprint = $"captive:{service.Index}:{dependency.Index}",
                });
            }
            if (Cycle(service) is { } cycle)
            {
                findings.Add(new BevToolsDiagnostic
                {
                    RuleId = "di.dependency-cycle",
                    Severity = BevToolsDiagnosticSeverity.Error,
                    Title = $"{service.ServiceTypeName} depends on itself",
                    Evidence = string.Join(" → ", cycle.Select(s => s.ServiceTypeName)),
                    Suggestion = "Break the cycle: one side takes a Lazy or a factory, or the shared part moves to a third service.",
                    Fingerprint = "cycle:" + service.Index,
                });
            }
        }
        Findings = findings;
    }

    /// <summary>Whether the service collection was captured at all; an attach at runtime comes too late for it.</summary>
    public bool IsCaptured { get; }

    public IReadOnlyList<ServiceDescriptor> Descriptors { get; }

    public IReadOnlyList<BevToolsServiceInfo> Services { get; }

    public int Count => Services.Count;

    /// <summary>Captive dependencies and cycles found in the registrations.</summary>
    public IReadOnlyList<BevToolsDiagnostic> Findings { get; }

    private static BevToolsServiceInfo? Find(Dictionary<(Type, object?), BevToolsServiceInfo> winners, Type type)
    {
        if (winners.TryGetValue((type, null), out var found))
            return found;
        // A closed generic is served by the open registration of its definition.
        return type.IsConstructedGenericType && winners.TryGetValue((type.GetGenericTypeDefinition(), null), out var open) ? open : null;
    }

    /// <summary>The container picks the constructor with the most parameters it can satisfy; the longest public one stands for it here.</summary>
    private static ConstructorInfo? LongestConstructor(Type type)
    {
        try
        {
            return type.GetConstructors(BindingFlags.Public | BindingFlags.Instance).OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A path from <paramref name="start"/> back to itself, if there is one.</summary>
    private static List<BevToolsServiceInfo>? Cycle(BevToolsServiceInfo start)
    {
        var visited = new HashSet<int>();
        var path = new List<BevToolsServiceInfo> { start };

        bool Walk(BevToolsServiceInfo node)
        {
            foreach (var next in node.Dependencies)
            {
                if (ReferenceEquals(next, start))
                {
                    path.Add(next);
                    return true;
                }
                if (!visited.Add(next.Index))
                    continue;
                path.Add(next);
                if (Walk(next))
                    return true;
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }

        return Walk(start) ? path : null;
    }
}

/// <summary>One registration of the service collection, with what it takes and who takes it.</summary>
public sealed class BevToolsServiceInfo
{
    internal BevToolsServiceInfo(ServiceDescriptor descriptor, int index)
    {
        Descriptor = descriptor;
        Index = index;
        ServiceType = descriptor.ServiceType;
        ServiceTypeName = BevToolsTypeNames.Short(descriptor.ServiceType);
        IsKeyed = descriptor.IsKeyedService;
        ImplementationType = IsKeyed ? descriptor.KeyedImplementationType : descriptor.ImplementationType;
        var instance = IsKeyed ? descriptor.KeyedImplementationInstance : descriptor.ImplementationInstance;
        var factory = IsKeyed ? (object?)descriptor.KeyedImplementationFactory : descriptor.ImplementationFactory;
        RegistrationKind = ImplementationType is not null ? "Type" : instance is not null ? "Instance" : factory is not null ? "Factory" : "Type";
        ImplementationName = ImplementationType is not null ? BevToolsTypeNames.Short(ImplementationType)
            : instance is not null ? BevToolsTypeNames.Short(instance.GetType())
            : "factory";
        var ns = ServiceType.Namespace ?? "";
        IsFramework = ns.StartsWith("Microsoft.", StringComparison.Ordinal) || ns.StartsWith("System", StringComparison.Ordinal);
    }

    internal ServiceDescriptor Descriptor { get; }

    internal List<BevToolsServiceInfo> DependencyList { get; } = [];

    internal List<BevToolsServiceInfo> ConsumerList { get; } = [];

    internal List<string> UnresolvedList { get; } = [];

    /// <summary>Position in the service collection.</summary>
    public int Index { get; }

    public Type ServiceType { get; }

    public string ServiceTypeName { get; }

    public Type? ImplementationType { get; }

    public string ImplementationName { get; }

    public ServiceLifetime Lifetime => Descriptor.Lifetime;

    public bool IsKeyed { get; }

    /// <summary>A later registration of the same type (and key) wins over this one.</summary>
    public bool IsShadowed { get; internal set; }

    public bool IsFramework { get; }

    /// <summary>"Type", "Factory" or "Instance".</summary>
    public string RegistrationKind { get; }

    public IReadOnlyList<BevToolsServiceInfo> Dependencies => DependencyList;

    /// <summary>Constructor parameters no registration serves.</summary>
    public IReadOnlyList<string> UnresolvedDependencies => UnresolvedList;

    public IReadOnlyList<BevToolsServiceInfo> Consumers => ConsumerList;

    /// <summary>How many services this one pulls in, directly or through its dependencies.</summary>
    public int SubtreeSize
    {
        get
        {
            var seen = new HashSet<int>();
            var pending = new Stack<BevToolsServiceInfo>(Dependencies);
            while (pending.TryPop(out var next))
            {
                if (next.Index == Index || !seen.Add(next.Index))
                    continue;
                foreach (var dependency in next.Dependencies)
                    pending.Push(dependency);
            }
            return seen.Count;
        }
    }
}

/// <summary>The lifetimes as the services tab compares them.</summary>
public static class BevToolsLifetime
{
    public const ServiceLifetime Singleton = ServiceLifetime.Singleton;
    public const ServiceLifetime Scoped = ServiceLifetime.Scoped;
    public const ServiceLifetime Transient = ServiceLifetime.Transient;
}
