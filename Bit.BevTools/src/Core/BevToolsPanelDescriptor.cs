using System.Diagnostics.CodeAnalysis;

namespace Bit.BevTools;

/// <summary>A tab an extension adds to the panel.</summary>
public sealed class BevToolsPanelDescriptor(
    string id,
    string title,
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)] Type componentType,
    int order = 100)
{
    public string Id { get; } = id;

    public string Title { get; } = title;

    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)]
    public Type ComponentType { get; } = componentType;

    public int Order { get; } = order;

    /// <summary>Shown only on this platform ("Server", "WebAssembly", …); null on all.</summary>
    public string? RequiredPlatform { get; init; }
}
