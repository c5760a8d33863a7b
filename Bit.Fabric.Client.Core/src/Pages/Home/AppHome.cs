/*
 * Immutable records describe home page content: sections with features, an optional showcase and
 * note, term and detail facts, named entries with links, and comparison rows of marked cells.
 */
namespace Bit.Fabric.Client.Core.Components.Pages.Home;

public sealed record AppHomeNote(string Lead, (string Term, string Detail)[] Facts, string? After = null);

/// <summary>
/// Because Links is params, callers pass label and URL pairs as trailing arguments; passing none
/// gives an empty array.
/// </summary>
public sealed record AppHomeTry(string Name, string Text, params (string Label, string Url)[] Links);

public sealed record AppHomeSection(
    string Id,
    string Title,
    string Intro,
    AppHomeFeature[] Features,
    string? LinkText = null,
    string? LinkUrl = null,
    AppHomeShowcase? Showcase = null,
    string? Note = null);

public sealed record AppHomeShowcase(
    string After,
    string Title,
    string Intro,
    AppHomeFeature[] Features);

public sealed record AppHomeComparisonRow(string Topic, (AppHomeMark Mark, string Text)[] Cells);
