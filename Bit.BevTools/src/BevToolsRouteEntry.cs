namespace Bit.BevTools;

/// <summary>
/// One entry of the application's route table, as the Blazor router sees it.
/// </summary>
/// <param name="Templates">The <c>@page</c> templates — one entry per <c>@page</c> directive (a page with several shares one <see cref="PageType"/>).</param>
/// <param name="PageType">The page component type, fully qualified.</param>
/// <param name="PageDisplayName">The short page name, or <c>null</c>.</param>
/// <param name="Assembly">The assembly the page is declared in.</param>
/// <param name="Authorization">Rendered <c>@attribute [Authorize]</c> text attached to the page, if any.</param>
/// <param name="AllowAnonymous">Whether an <c>[AllowAnonymous]</c> attribute is in the page's metadata.</param>
/// <param name="RenderMode">The interactive render mode of the page's component, or <c>null</c>.</param>
/// <param name="Layout">The layout the page declares with <c>@layout</c>, or <c>null</c> when none.</param>
public sealed record BevToolsRouteEntry(
    IReadOnlyList<string>? Templates,
    string? PageType,
    string? PageDisplayName,
    string? Assembly,
    IReadOnlyList<string>? Authorization,
    bool AllowAnonymous,
    string? RenderMode,
    string? Layout);
