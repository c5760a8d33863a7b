using Microsoft.AspNetCore.Components.RenderTree;

namespace Bit.BevTools;

/// <summary>What one attach did to its scope's host: logging, HTTP tracking and the renderer it claimed.</summary>
internal sealed class BevToolsRuntimeAttachment
{
    /// <summary>
    /// Held weakly so the attachment never keeps a renderer alive.
    /// </summary>
    private WeakReference<Renderer>? _renderer;

    public bool ThroughLoader { get; init; }

    public bool FactoryClientsHooked { get; init; }

    public bool LoggerProviderAdded { get; set; }

    public string? LogsBeforeAttach { get; set; }

    public bool LogsBeforeAttachHandedOver { get; set; }

    public BevToolsLoaderContext? PendingLogsBeforeAttach { get; set; }

    public BevToolsHttpClientAttachment HttpClient { get; set; }

    /// <summary>
    /// Null until a renderer has been claimed and hooking attempted.
    /// </summary>
    public bool? ActivatorAttached { get; set; }

    public bool ActivatorHooked { get; set; }

    public bool? ExistingComponentsRead { get; set; }

    /// <summary>The claimed renderer, held weakly, or <see langword="null"/> once it was collected.</summary>
    public Renderer? Renderer => _renderer is not null && _renderer.TryGetTarget(out Renderer? renderer) ? renderer : null;

    /// <summary>Claims <paramref name="renderer"/>; false when it is already the claimed one.</summary>
    public bool TryClaim(Renderer renderer)
    {
        // Once the claimed renderer is collected, Renderer is null, so any renderer can claim
        // again.
        if (ReferenceEquals(Renderer, renderer))
        {
            return false;
        }
        _renderer = new WeakReference<Renderer>(renderer);
        return true;
    }
}
