using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Films.Components;

/// <summary>
/// A flat cartoon face: lighter portrait background, the person's hair and a
/// small silhouette.
/// </summary>
public partial class AppHomeFace
{
    /// <summary>
    /// Sets the lower-case "is-" style class; people without their own case get the default hair.
    /// </summary>
    [Parameter, EditorRequired]
    public AppHomePerson Person { get; set; } = default!;
}
