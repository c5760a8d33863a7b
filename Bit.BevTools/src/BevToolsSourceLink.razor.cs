#nullable enable
using Microsoft.AspNetCore.Components;

namespace Bit.BevTools;

/// <summary>
/// A source location, rendered as an editor link when a URL is available and as plain text otherwise.
/// </summary>
public partial class BevToolsSourceLink : ComponentBase
{
    /// <summary>
    /// Assumed non-null by rendering; the component dereferences it without a check.
    /// </summary>
    [Parameter, EditorRequired]
    public BevToolsSourceLocation? Location { get; set; }

    /// <summary>
    /// Suffix added to tooltips when the location predates a hot reload edit; empty otherwise.
    /// </summary>
    private string Moved => Location!.MayHaveMoved ? " (as built: edited with hot reload since, so the line may have moved)" : "";
}
