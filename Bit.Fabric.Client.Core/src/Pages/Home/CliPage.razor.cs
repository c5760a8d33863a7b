/*
 * Code-behind for a localized page about the bit CLI. It builds culture-aware links and splits the
 * localized title into sentences. It splits localized phrases into text and command chips around
 * numbered placeholders, and copies a chosen command to the clipboard while remembering the last
 * copied text. It also emits a JSON-LD graph that links the page, the CLI as a software
 * application, and a breadcrumb.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Bit.Fabric.Shared.Infrastructure.Attributes;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

[AppResponseCache(SharedMaxAge = 60 * 60 * 24, MaxAge = 5 * 60)]
public partial class CliPage : AppPageBase
{
    [AutoInject] private Butil.Clipboard clipboard = default!;

    private string? copied;

    private static string GetStartedUrl => CultureInfoManager.GetCurrentCultureUrl("/new");

    private static string ForUrl => CultureInfoManager.GetCurrentCultureUrl("/for");

    private string MarkdownUrl => AppHomeJsonLd.SiteUrlOf(NavigationManager) + "/cli.md";

    private string Lead => Localizer["CliLead"];

    /// <summary>
    /// The zero-width lookbehind keeps each end mark on its sentence, so "Fast. Simple." gives
    /// "Fast.", "Simple." and a trailing empty piece, which the length filter drops.
    /// </summary>
    private string[] TitleSentences
        => [.. SentenceEnd().Split(Localizer["CliTitle"]).Where(sentence => sentence.Length > 0)];

    [GeneratedRegex(@"(?<=[.!?。！？।])\s*")]
    private static partial Regex SentenceEnd();

    /// <summary>
    /// Only the path is kept, so any query or existing fragment is replaced by the new anchor.
    /// </summary>
    private string InPage(string anchor) => new Uri(NavigationManager.Uri).AbsolutePath + $"#{anchor}";

    // Splits a copy-chip phrase around its `{index}` placeholders, so each
    // language can lay a `bit <sub-command>` chip out at its own place in
    // the sentence.
    private static IEnumerable<(string Text, bool IsCommand)> Parts(string format, string[] commands)
    {
        // The position marks the end of the last consumed placeholder. For example, "Run {0} now"
        // with ["bit new"] yields ("Run ", false), ("bit new", true) and (" now", false).
        var position = 0;
        foreach (Match placeholder in Placeholder().Matches(format))
        {
            if (placeholder.Index > position)
            {
                yield return (format[position..placeholder.Index], false);
            }
            yield return (commands[int.Parse(placeholder.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)], true);
            position = placeholder.Index + placeholder.Length;
        }
        if (position < format.Length)
        {
            yield return (format[position..], false);
        }
    }

    /// <summary>
    /// Only single-digit indexes match, so "{10}" stays literal text.
    /// </summary>
    [GeneratedRegex(@"\{(\d)\}")]
    private static partial Regex Placeholder();

    private async Task Copy(string text)
    {
        await clipboard.WriteText(text);
        // The value is set only after the write finishes, so if WriteText throws, the previous
        // value stays.
        copied = text;
    }

    private string BuildJsonLd()
    {
        var siteUrl = AppHomeJsonLd.SiteUrlOf(NavigationManager);
        // The same id is passed to the WebPage node, so the page and the software entry refer to
        // one node.
        var softwareId = $"{siteUrl}/#bit-cli";
        var name = Localizer["CliPageTitle"].Value;
        var description = Localizer["CliPageDescription"].Value;
        var software = new JsonObject
        {
            ["@type"] = "SoftwareApplication",
            ["@id"] = softwareId,
            ["name"] = "bit CLI",
            ["description"] = description,
            ["applicationCategory"] = "DeveloperApplication",
            ["operatingSystem"] = "Windows, macOS, Linux",
            ["url"] = CanonicalUrl,
            ["downloadUrl"] = "https://www.nuget.org/packages/Bit.Cli",
            ["license"] = "https://github.com/drasaren/selvavex/blob/main/LICENSE.md",
            ["publisher"] = AppHomeJsonLd.Ref(AppHomeJsonLd.OrganizationId(siteUrl)),
            ["isPartOf"] = AppHomeJsonLd.Ref(AppHomeJsonLd.SoftwareId(siteUrl)),
        };
        return AppHomeJsonLd.Document(
            AppHomeJsonLd.WebPage(CanonicalUrl, siteUrl, name, description, softwareId),
            software,
            AppHomeJsonLd.Breadcrumb(CanonicalUrl, siteUrl, Localizer["Home"], "bit CLI"));
    }
}
