/*
 * Holds mutable state for one DOM-map batch, with its component dictionaries keyed by reference
 * identity rather than by value equality.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;

namespace Bit.BevTools;

internal sealed class BevToolsDomMapBatch
{
    internal bool AnchorKnown { get; set; }
    internal ComponentState? Anchor { get; set; }
    /// <summary>
    /// Starts as null despite its non-nullable type, so it must be assigned before it is read.
    /// </summary>
    internal List<ComponentState> Roots { get; set; } = null!;
    internal Dictionary<ComponentState, Dictionary<int, BevToolsDomStep[]>> Children { get; } = new(ReferenceEqualityComparer.Instance);
    internal Dictionary<ComponentState, string> Signatures { get; } = new(ReferenceEqualityComparer.Instance);
}
