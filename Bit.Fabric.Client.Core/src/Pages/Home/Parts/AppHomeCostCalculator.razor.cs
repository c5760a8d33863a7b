/*
 * Hand-builds the render tree of a monthly cost calculator: a live total, a bar with a part per
 * paid line, a tile with a toggle per paid line, a footnote and a list of free items. The only
 * state is the set of line ids a visitor has flipped from their starting position. Whether a line
 * counts comes from comparing that set with the line's StartsOn, and the total and bar are derived
 * from it on every render. Lines are rebuilt from the localizer on each read, so ids, not object
 * identity, tie a choice to its line. A toggle's change goes through Set, and because its callback
 * has this component as receiver, Blazor re-renders it afterwards.
 */
using Bit.BlazorUI;
using Bit.Butil;
using Bit.Fabric.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

using static System.Math;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

/// <summary>The home page's monthly-cost calculator: the paid lines a visitor can switch on or off, their total and a list of what is free.</summary>
public partial class AppHomeCostCalculator : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to each element this component writes itself, including
    /// inside the raw markup strings, so styles scoped to that attribute match; the Bit components
    /// it opens do not receive it.
    /// </summary>
    private const string Scope = "b-bv6h7d5bsc";

    /// <summary>
    /// Element name the free section's title BitText renders as; a parent can set it, otherwise it
    /// is h4.
    /// </summary>
    [Parameter] public string HeadingElement { get; set; } = "h4";

    /// <summary>
    /// Feeds both line lists and every fixed label below.
    /// </summary>
    [Inject] private IStringLocalizer<AppStrings> Localizer { get; set; }

    // Ids of the lines a visitor switched away from where they start.
    private readonly HashSet<string> changed = [];

    /// <summary>
    /// Each read calls PaidOf and builds a new array with freshly localized text, so Total, the bar
    /// loop and the tile loop each get their own copy; nothing keeps the items between renders,
    /// which is why choices are stored by Id in changed.
    /// </summary>
    private AppHomeBillItem[] Paid => PaidOf(Localizer);

    /// <summary>
    /// Rebuilt on each read like Paid; rendering reads it once, in the free list loop.
    /// </summary>
    private (string Word, string Text)[] Free => FreeOf(Localizer);

    // What the lines that are on cost a month.
    private int Total => Paid.Where(IsOn).Sum(item => item.Euros);

    /// <summary>
    /// On when the starting state and membership in changed differ, an exclusive-or. With the
    /// default lines the total is 4+1+3+1+2 = 11, since stores starts off; after stores is switched
    /// on, changed holds "stores", false != true gives on, and the total becomes 19.
    /// </summary>
    private bool IsOn(AppHomeBillItem item) => item.StartsOn != changed.Contains(item.Id);

    /// <summary>
    /// Called from a tile toggle's OnChange with the toggle's new value.
    /// </summary>
    private void Set(AppHomeBillItem item, bool on)
    {
        // Matching the start state removes the id and anything else adds it, so changed holds only
        // lines that differ from where they began; switching messages off and then on again leaves
        // the set empty, and a repeated value changes nothing because the set ignores duplicates.
        if (on == item.StartsOn)
            changed.Remove(item.Id);
        else
            changed.Add(item.Id);
    }

    // The bill's lines, in order.
    public static AppHomeBillItem[] PaidOf(IStringLocalizer<AppStrings> localizer) =>
    [
        new("server", "Linux VM", localizer["AppHomeCostServerText"], 4, 100) { IsRequired = true, Spec = localizer["AppHomeCostServerSpec"] },
        new("messages", localizer["AppHomeCostMessages"], localizer["AppHomeCostMessagesText"], 1, 45, true) { IsOptional = true },
        new("ai", "OpenAI", localizer["AppHomeCostAiText"], 3, 80, true) { IsOptional = true },
        new("storage", localizer["AppHomeCostStorage"], localizer["AppHomeCostStorageText"], 1, 35, true) { IsOptional = true },
        new("domain", localizer["AppHomeCostDomain"], localizer["AppHomeCostDomainText"], 2, 60, true),
        new("stores", localizer["AppHomeCostStores"], localizer["AppHomeCostStoresText"], 8, 25, false)
    ];

    // What the bill does not charge for
    public static (string Word, string Text)[] FreeOf(IStringLocalizer<AppStrings> localizer) =>
    [
        ("Cloudflare", localizer["AppHomeCostCloudflareText"]),
        ("GitHub", localizer["AppHomeCostGitHubText"]),
        (localizer["AppHomeTelemetry"], localizer["AppHomeCostTelemetryText"]),
        (localizer["NewProjectPush"], null),
        (localizer["AppHomeCostHttps"], null),
        (localizer["AppHomeCostDashboardAccess"], null),
        (localizer["AppHomeCostSignIn"], localizer["AppHomeCostSignInText"])
    ];

    /// <summary>
    /// Sequence numbers are literals fixed per source position so the diff can match frames between
    /// renders; inside loops the same numbers repeat, and SetKey with the line's Id tells the items
    /// apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ahc");
        builder.AddAttribute(2, Scope);

        // The total a month.
        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "ahc-total");
        // Polite live region, so the new total is announced after a toggle without interrupting.
        builder.AddAttribute(5, "aria-live", "polite");
        builder.AddAttribute(6, Scope);
        builder.OpenElement(7, "bdi");
        builder.AddAttribute(8, "class", "ahc-total-number");
        builder.AddAttribute(9, Scope);
        builder.AddMarkupContent(10, "€");
        // Recomputed here on every render from changed, never stored.
        builder.AddContent(11, Total);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, Scope);
        builder.AddContent(15, (string)Localizer["AppHomeCostPerMonth"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n    ");

        // The bar, a part per line, sized by what the line adds.
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "ahc-bar");
        // Hidden from assistive technology; the same amounts are read out through the total and
        // the tiles.
        builder.AddAttribute(19, "aria-hidden", "true");
        builder.AddAttribute(20, Scope);
        foreach (var item in Paid)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "ahc-part");
            // A switched-off line gets flex-grow 0, so its part takes no spare width, while on
            // lines share it by cost: by default the server's 4 takes 4 of 11 shares. The shade
            // goes to the stylesheet as a percentage custom property.
            builder.AddAttribute(23, "style", $"flex-grow:{(IsOn(item) ? item.Euros : 0)};--ahc-shade:{item.Shade}%");
            builder.AddAttribute(24, Scope);
            // Keys each part by Id so a part stays matched to its line across renders.
            builder.SetKey(item.Id);
            // Raw markup is emitted as written, so the scope attribute has to be spelled into the
            // string.
            builder.AddMarkupContent(25, $"<span class=\"ahc-fill\" {Scope}></span>\n                ");
            builder.OpenElement(26, "bdi");
            builder.AddAttribute(27, "class", "ahc-part-price");
            builder.AddAttribute(28, Scope);
            builder.AddMarkupContent(29, "€");
            // Shows the line's own price even when the line is off and not in the total.
            builder.AddContent(30, item.Euros);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n\n    ");

        // A tile per line, with its switch.
        builder.OpenElement(32, "ul");
        builder.AddAttribute(33, "class", "ahc-tiles");
        builder.AddAttribute(34, Scope);
        foreach (var row in Paid)
        {
            builder.OpenElement(35, "li");
            // An on line interpolates null and leaves "ahc-tile " with a trailing space; an off
            // line gets "ahc-tile is-off".
            builder.AddAttribute(36, "class", $"ahc-tile {(IsOn(row) ? null : "is-off")}");
            builder.AddAttribute(37, "style", $"--ahc-shade:{row.Shade}%");
            builder.AddAttribute(38, Scope);
            builder.SetKey(row.Id);

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "ahc-tile-top");
            builder.AddAttribute(41, Scope);
            builder.AddMarkupContent(42, $"<span class=\"ahc-swatch\" aria-hidden=\"true\" {Scope}></span>\n                    ");
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "ahc-name");
            builder.AddAttribute(45, Scope);
            builder.OpenElement(46, "strong");
            builder.AddAttribute(47, Scope);
            builder.AddContent(48, row.Title);
            builder.CloseElement();
            // Only messages, ai and storage set IsOptional, so only they show the optional label.
            if (row.IsOptional)
            {
                builder.OpenElement(49, "small");
                builder.AddAttribute(50, Scope);
                builder.AddContent(51, (string)Localizer["AppHomeCostOptional"]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n                    ");
            builder.OpenComponent<BitToggle>(53);
            builder.AddComponentParameter(54, "Size", (BitSize?)BitSize.Small);
            builder.AddComponentParameter(55, "Color", (BitColor?)BitColor.Success);
            builder.AddComponentParameter(56, "AriaLabel", row.Title);
            // Only the server line sets IsRequired, so only its toggle cannot be changed and it
            // stays counted.
            builder.AddComponentParameter(57, "ReadOnly", row.IsRequired);
            // Only the starting value: the toggle then keeps its own state and reports each change
            // through OnChange rather than being bound to IsOn.
            builder.AddComponentParameter(58, "DefaultValue", IsOn(row));
            // row is a fresh variable on each iteration, so every callback updates its own line.
            builder.AddComponentParameter(59, "OnChange", EventCallback.Factory.Create<bool>(this, on => Set(row, on)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n                ");

            builder.OpenElement(61, "bdi");
            builder.AddAttribute(62, "class", "ahc-price");
            builder.AddAttribute(63, Scope);
            builder.AddMarkupContent(64, "€");
            builder.AddContent(65, row.Euros);
            builder.CloseElement();
            // Only the server line sets Spec; for the others it is null and no extra note is
            // rendered.
            if (row.Spec != null)
            {
                builder.OpenElement(66, "span");
                builder.AddAttribute(67, "class", "ahc-note");
                builder.AddAttribute(68, Scope);
                builder.AddContent(69, row.Spec);
                builder.CloseElement();
            }
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "ahc-note");
            builder.AddAttribute(72, Scope);
            builder.AddContent(73, row.Text);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n\n    ");

        builder.OpenComponent<BitText>(75);
        builder.AddComponentParameter(76, "Typography", (BitTypography?)BitTypography.Caption1);
        builder.AddComponentParameter(77, "Foreground", (BitColorKind?)BitColorKind.Secondary);
        // The footnote's text goes in as a ChildContent fragment whose builder keeps its own
        // sequence numbers.
        builder.AddAttribute(78, "ChildContent", (RenderFragment)(content => content.AddContent(79, (string)Localizer["AppHomeCostFootnote"])));
        builder.CloseComponent();
        builder.AddMarkupContent(80, "\n\n    ");

        // What comes free.
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "ahc-free");
        builder.AddAttribute(83, Scope);
        builder.OpenComponent<BitText>(84);
        builder.AddComponentParameter(85, "Typography", (BitTypography?)BitTypography.H6);
        // The only place HeadingElement is used.
        builder.AddComponentParameter(86, "Element", HeadingElement);
        builder.AddAttribute(87, "ChildContent", (RenderFragment)(content => content.AddContent(88, (string)Localizer["AppHomeCostFreeTitle"])));
        builder.CloseComponent();
        builder.AddMarkupContent(89, "\n        ");
        builder.OpenComponent<BitText>(90);
        builder.AddComponentParameter(91, "Typography", (BitTypography?)BitTypography.Body2);
        builder.AddComponentParameter(92, "Foreground", (BitColorKind?)BitColorKind.Secondary);
        builder.AddAttribute(93, "ChildContent", (RenderFragment)(content => content.AddContent(94, (string)Localizer["AppHomeCostFreeIntro"])));
        builder.CloseComponent();
        builder.AddMarkupContent(95, "\n        ");
        builder.OpenElement(96, "ul");
        builder.AddAttribute(97, "class", "ahc-free-list");
        builder.AddAttribute(98, Scope);
        // Each free entry is deconstructed into its bold word and an optional explanation.
        foreach (var (word, text) in Free)
        {
            builder.OpenElement(99, "li");
            builder.AddAttribute(100, Scope);
            builder.OpenComponent<BitIcon>(101);
            builder.AddComponentParameter(102, "IconName", "CheckMark");
            builder.AddComponentParameter(103, "Color", (BitColor?)BitColor.Success);
            builder.CloseComponent();
            builder.AddMarkupContent(104, "\n                    ");
            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "class", "ahc-free-words");
            builder.AddAttribute(107, Scope);
            builder.OpenElement(108, "strong");
            builder.AddAttribute(109, Scope);
            builder.AddContent(110, word);
            builder.CloseElement();
            // Three entries carry null text and show only their word.
            if (text != null)
            {
                builder.OpenElement(111, "span");
                builder.AddAttribute(112, Scope);
                builder.AddContent(113, text);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        // These three closes end the free list, the free section and the outer div, in that order;
        // the tree must stay balanced for the renderer.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>One line of the calculator's bill. A line that is switched off is not counted in the total.</summary>
public sealed record AppHomeBillItem(string Id, string Title, string Text, int Euros, int Shade, bool StartsOn = true)
{
    /// <summary>A line the visitor cannot switch off.</summary>
    public bool IsRequired { get; init; }
    /// <summary>A line marked as optional next to its title.</summary>
    public bool IsOptional { get; init; }
    /// <summary>An extra note shown under the line's price, not a cost in the total.</summary>
    public string Spec { get; init; }
}
