namespace Bit.BevTools;

/// <summary>
/// The route the browser is currently on, resolved against the app's route table.
/// </summary>
/// <param name="Uri">The absolute URI the browser is on.</param>
/// <param name="PageType">The page component the router would render, or <c>null</c> when the route table is unavailable.</param>
/// <param name="PageDisplayName">The friendly page name, or <c>null</c>.</param>
/// <param name="PageInstanceId">
/// The live instance of <paramref name="PageType"/>, or <c>null</c> when it has not rendered yet or when
/// <paramref name="PageType"/> is <c>null</c>.
/// </param>
/// <param name="Template">The route template that matched, or <c>null</c>.</param>
/// <param name="TemplateInferred">
/// <c>true</c> when <paramref name="Template"/> was inferred from <paramref name="PageType"/> rather than read;
/// <c>false</c> when it was read.
/// </param>
/// <param name="RouteValues">The route parameters the router resolved for the page.</param>
/// <param name="Query">The decoded query-string parameters of <see cref="Uri"/>.</param>
/// <param name="Layout">The layout assigned to the page, or <c>null</c>.</param>
/// <param name="Source">What each of the page, the template and the layout was derived from.</param>
public sealed record BevToolsCurrentRoute(
    string? Uri,
    string? PageType,
    string? PageDisplayName,
    long? PageInstanceId,
    string? Template,
    bool TemplateInferred,
    IReadOnlyList<KeyValuePair<string, string?>>? RouteValues,
    IReadOnlyList<KeyValuePair<string, string?>>? Query,
    string? Layout,
    string Source);
