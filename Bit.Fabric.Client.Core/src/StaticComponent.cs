using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components;

/// <summary>
/// A minimal invisible component that is rendered once and never re-rendered.
/// </summary>
public class StaticComponent : ComponentBase
{
    /// <summary>
    /// Returning false skips every render after the first, even when parameters change.
    /// </summary>
    protected override bool ShouldRender() => false;
}
