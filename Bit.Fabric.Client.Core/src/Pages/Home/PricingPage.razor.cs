/*
 * Builds the pricing page's whole render tree in C#, choosing between a short coming-soon page and
 * the full page by `AppPricing.IsShown`. The full page writes head metadata (a markdown alternate
 * link and a JSON-LD script), then plan cards, example tiles, a side-by-side bill comparison,
 * license and included tiles, other options with a cost calculator, a question accordion and a
 * final call to action. Small helpers open elements or add components at sequence numbers the
 * caller picks, and some helpers leave elements open, so the caller must close them in matching
 * order. Text comes from the inherited `Localizer` and all pricing data from `AppPricing`.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Bit.BlazorUI;
using Bit.Fabric.Shared.Infrastructure.Attributes;
using Bit.Fabric.Client.Core.Components.Common;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
using Bit.Fabric.Shared.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

#pragma warning disable CA1812

[Route("/pricing")]
[Route("{culture:nonfile?}/pricing")]

[AppResponseCache(SharedMaxAge = 86400, MaxAge = 300)]
public partial class PricingPage : AppPageBase
{
    // Scope attribute matching the page's isolated stylesheet.
    const string CssScope = "b-k450rmefz3";

    /// <summary>
    /// A property, not a field, so each read calls `AppPricing.Saving(Localizer)` again; the render
    /// reads it twice, once filtered for the builder bill and once in full.
    /// </summary>
    AppPricingCostLine[] Saving => AppPricing.Saving(Localizer);

    /// <summary>
    /// Both links are built on every access through `CultureInfoManager`, so they follow whatever
    /// culture is current when the page renders.
    /// </summary>
    static string GetStartedUrl => CultureInfoManager.GetCurrentCultureUrl("/new");
    static string CostUrl => CultureInfoManager.GetCurrentCultureUrl("/cost");

    /// <summary>
    /// Site root plus "/pricing.md"; the full page advertises it in the head as a text/markdown
    /// alternate of this page.
    /// </summary>
    string MarkdownUrl => AppHomeJsonLd.SiteUrlOf(NavigationManager) + "/pricing.md";

    // The page's machine-readable twin, emitted only when the tiers are shown (a coming-soon page has no pricing to describe).
    string BuildJsonLd()
    {
        // Computed once and shared by the page node, the software id it is about, and the
        // breadcrumb, so all three name the same site root.
        string siteUrl = AppHomeJsonLd.SiteUrlOf(NavigationManager);

        return AppHomeJsonLd.Document(
            AppHomeJsonLd.WebPage(
                CanonicalUrl,
                siteUrl,
                name: Localizer["PricingPageTitle"],
                description: Localizer["PricingPageDescription"],
                aboutId: AppHomeJsonLd.SoftwareId(siteUrl)),
            AppHomeJsonLd.Breadcrumb(
                CanonicalUrl,
                siteUrl,
                Localizer["Home"].Value,
                Localizer["Pricing"].Value));
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's diffing can match frames between
    /// renders; each section gets its own hundred block (plans 100, examples 300, saving 400 and so
    /// on), leaving room for each helper's offsets.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Coming-soon layout: `OpenHero` leaves the page div and hero section open and
        // `OpenScoped` opens the actions div, so the three closes below end actions, hero and page
        // in that order.
        if (!AppPricing.IsShown)
        {
            // No head fragment is passed, so the coming-soon page carries no markdown link or
            // JSON-LD.
            AddPageData(builder, 0, "PricingComingSoonPageTitle", "PricingComingSoonText", null);
            OpenHero(builder, 10, "PricingComingSoon", "PricingComingSoonText");
            OpenScoped(builder, 40, "div", "ah-actions");
            AddButton(builder, 43, GetStartedUrl, "Rocket", Localizer["AppHomeGetStarted"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // The head fragment writes to its own builder, so its sequence numbers restart at 0; the
        // link takes 0–2 through `OpenScoped`, its attributes 3–5, and the script starts at 6.
        AddPageData(builder, 0, "PricingPageTitle", "PricingPageDescription", head =>
        {
            OpenScoped(head, 0, "link");
            head.AddAttribute(3, "rel", "alternate");
            head.AddAttribute(4, "type", "text/markdown");
            head.AddAttribute(5, "href", MarkdownUrl);
            head.CloseElement();
            OpenScoped(head, 6, "script");
            head.AddAttribute(9, "type", "application/ld+json");
            // `MarkupString` puts the JSON text into the script unencoded, so its quotes and
            // braces reach the page as written.
            head.AddContent(10, new MarkupString(BuildJsonLd()));
            head.CloseElement();
        });

        OpenHero(builder, 10, "PricingTitle", "PricingLead");
        // Closes only the hero section; the page div opened by `OpenHero` stays open until the
        // last `CloseElement` of this method.
        builder.CloseElement();

        // Plans
        OpenBand(builder, 100, "plans", "PricingPlansTitle", "PricingPlansNote", BitTypography.Body2);
        OpenScoped(builder, 120, "ul", "pr-plans");
        foreach (AppPricingPlan plan in AppPricing.Plans(Localizer))
        {
            // Concatenating null adds nothing, so a plain plan gets "pr-plan " and a highlighted
            // one "pr-plan is-highlighted".
            OpenScoped(builder, 130, "li", "pr-plan " + (plan.IsHighlighted ? "is-highlighted" : null));
            // Cards are keyed by plan name so the diff matches them by identity; Blazor rejects
            // duplicate sibling keys, so plan names must be distinct.
            builder.SetKey(plan.Name);
            if (plan.IsHighlighted)
            {
                builder.OpenComponent<BitTag>(140);
                builder.AddComponentParameter(141, "Color", BitColor.Primary);
                builder.AddComponentParameter(142, "Variant", BitVariant.Fill);
                builder.AddComponentParameter(143, "Size", BitSize.Small);
                builder.AddComponentParameter(144, "Text", Localizer["PricingRecommended"].Value);
                builder.AddComponentParameter(145, "Class", "pr-tag");
                builder.CloseComponent();
            }
            AddText(builder, 150, BitTypography.H5, plan.Name, element: "h3");
            AddText(builder, 160, BitTypography.Body2, plan.Audience, foreground: BitColorKind.Secondary);
            OpenScoped(builder, 170, "div", "pr-price");
            // `bdi` isolates the price from the surrounding text direction, so the amount renders
            // the same in right-to-left cultures.
            OpenScoped(builder, 173, "bdi", "pr-amount app-latin-digits");
            builder.AddContent(176, plan.Price);
            builder.CloseElement();
            // The period span is only written when the plan has one; a null period leaves the
            // amount alone inside the price div.
            if (plan.Period != null)
            {
                OpenScoped(builder, 177, "span", "pr-period");
                builder.AddContent(180, plan.Period);
                builder.CloseElement();
            }
            // Closes the price div; the note below sits outside it, directly in the card.
            builder.CloseElement();
            if (plan.Note != null)
            {
                AddText(builder, 190, BitTypography.Caption1, plan.Note, foreground: BitColorKind.Secondary, cssClass: "app-latin-digits");
            }
            OpenScoped(builder, 200, "ul", "pr-includes");
            foreach (string include in plan.Includes)
            {
                OpenScoped(builder, 203, "li");
                // Each include is keyed by its own text, so includes within one plan must be
                // distinct.
                builder.SetKey(include);
                AddCheck(builder, 210);
                builder.AddContent(220, include);
                builder.CloseElement();
            }
            builder.CloseElement();
            // Closes the card opened at the top of this loop; the two closes after the loop end
            // the plans list and the band.
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Examples
        OpenBand(builder, 300, "examples", "PricingExamplesTitle", "PricingExamplesIntro");
        AddTiles(builder, 320, AppPricing.Examples(Localizer));
        builder.CloseElement();

        // Saving
        OpenBand(builder, 400, "saving", "PricingSavingTitle", "PricingSavingIntro");
        OpenScoped(builder, 420, "div", "pr-bills");

        OpenScoped(builder, 423, "div", "pr-bill");
        AddText(builder, 430, BitTypography.H6, Localizer["PricingSavingBuilder"], element: "h3");
        AddText(builder, 436, BitTypography.Body2, Localizer["PricingSavingBuilderSub"], foreground: BitColorKind.Secondary);
        OpenScoped(builder, 450, "ul", "pr-lines");
        // The builder bill lists only lines with a `BuilderNote`. A line with no `BuilderAmount`
        // gets the "is-included" class and the localized "in its price" text in place of an
        // amount.
        foreach (AppPricingCostLine line in Saving.Where(l => l.BuilderNote != null))
        {
            AddCostLine(builder, 460, line, "pr-line", line.BuilderNote,
                "pr-line-amount app-latin-digits " + (line.BuilderAmount == null ? "is-included" : null),
                line.BuilderAmount ?? Localizer["PricingSavingInItsPrice"].Value);
        }
        builder.CloseElement();
        // The total is `AppPricing.ExampleBuilderTotal`, not a sum of the lines above, and is
        // formatted by `AppPricing.Euros`.
        AddTotal(builder, 490, AppPricing.Euros(AppPricing.ExampleBuilderTotal));
        builder.CloseElement();

        OpenScoped(builder, 500, "div", "pr-bill is-ours");
        AddText(builder, 503, BitTypography.H6, Localizer["PricingSavingFabric"], element: "h3");
        AddText(builder, 509, BitTypography.Body2, Localizer["PricingSavingFabricSub"], foreground: BitColorKind.Secondary);
        OpenScoped(builder, 520, "ul", "pr-lines");
        // Every line is listed here; a line with no `BuilderNote` is missing from the builder
        // bill, so it is marked "is-extra".
        foreach (AppPricingCostLine line in Saving)
        {
            AddCostLine(builder, 530, line, "pr-line " + (line.BuilderNote == null ? "is-extra" : null), line.FabricPaidTo,
                "pr-line-amount app-latin-digits", line.FabricAmount);
        }
        builder.CloseElement();
        AddTotal(builder, 560, AppPricing.Euros(AppPricing.ExampleFabricTotal));
        builder.OpenComponent<BitTag>(580);
        builder.AddComponentParameter(581, "Color", BitColor.Success);
        builder.AddComponentParameter(582, "Variant", BitVariant.Fill);
        // The localized "kept" text takes `ExampleKept`, formatted in euros, as its format
        // argument.
        builder.AddComponentParameter(583, "Text", Localizer["PricingSavingKept", AppPricing.Euros(AppPricing.ExampleKept)].Value);
        builder.AddComponentParameter(584, "Class", "pr-kept app-latin-digits");
        builder.CloseComponent();
        builder.CloseElement();

        // Closes the bills container; both bill divs were closed before it.
        builder.CloseElement();

        OpenScoped(builder, 600, "ul", "pr-why");
        foreach (string why in AppPricing.SavingWhy(Localizer))
        {
            OpenScoped(builder, 610, "li");
            // Each reason is keyed by its own text, so the reasons must be distinct.
            builder.SetKey(why);
            AddCheck(builder, 613);
            AddText(builder, 620, BitTypography.Body2, why);
            builder.CloseElement();
        }
        builder.CloseElement();
        AddBandNote(builder, 640, "Info", BitColor.Info, "PricingSavingHonest");
        AddButton(builder, 660, CostUrl, "Lightbulb", Localizer["CostLink"], BitVariant.Outline, "ah-band-link");
        // Closes the saving section opened by `OpenBand`.
        builder.CloseElement();

        // License
        OpenBand(builder, 700, "license", "PricingLicenseTitle", "PricingLicenseIntro");
        AddTiles(builder, 720, AppPricing.License(Localizer));
        builder.CloseElement();

        // Always included
        OpenBand(builder, 800, "always", "PricingAlwaysTitle");
        AddTiles(builder, 820, AppPricing.Always(Localizer));
        builder.CloseElement();

        // Other options
        OpenBand(builder, 900, "others", "PricingOthersTitle", "PricingOthersIntro");
        // `AddTiles` takes an array, so the single AI plan tile is wrapped in a one-element array.
        AddTiles(builder, 920, new AppHomeTile[] { AppPricing.AiPlan(Localizer) });
        OpenScoped(builder, 930, "div", "ah-band-head");
        AddText(builder, 933, BitTypography.H5, Localizer["AppHomeCostTitle"], element: "h3");
        AddText(builder, 940, BitTypography.Body1, Localizer["AppHomeCostIntro"], foreground: BitColorKind.Secondary);
        builder.CloseElement();
        // The calculator gets h4 headings because it sits under this block's h3, which is inside
        // the band's h2.
        builder.OpenComponent<AppHomeCostCalculator>(950);
        builder.AddComponentParameter(951, "HeadingElement", "h4");
        builder.CloseComponent();
        AddBandNote(builder, 960, "Savings", BitColor.Primary, "AppHomeCostMinimum");
        builder.CloseElement();

        // Questions
        OpenBand(builder, 1000, "questions", "PricingQuestionsTitle");
        OpenScoped(builder, 1020, "div", "ah-faq");
        foreach ((string question, string answer) in AppPricing.Questions(Localizer))
        {
            builder.OpenComponent<BitAccordion>(1030);
            builder.AddComponentParameter(1031, "Title", question);
            builder.AddComponentParameter(1032, "HeadingLevel", 3);
            builder.AddComponentParameter(1033, "HiddenUntilFound", true);
            builder.AddComponentParameter(1034, "Class", "ah-faq-item");
            // The fragment captures `answer`; a C# foreach variable is fresh on each pass, so each
            // accordion shows its own answer.
            builder.AddComponentParameter(1035, "ChildContent", (RenderFragment)(content =>
                AddText(content, 0, BitTypography.Body1, answer, foreground: BitColorKind.Secondary)));
            // Accordions are keyed by question text, so questions must be distinct.
            builder.SetKey(question);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Final call to action
        OpenScoped(builder, 1100, "section", "ah-final");
        AddText(builder, 1103, BitTypography.H3, Localizer["AppHomeFinalTitle"], element: "h2");
        AddText(builder, 1110, BitTypography.Body1, Localizer["AppHomeFinalText"], foreground: BitColorKind.Secondary);
        AddButton(builder, 1120, GetStartedUrl, "Rocket", Localizer["AppHomeGetStarted"]);
        builder.CloseElement();

        // Closes the page div that `OpenHero` opened at the start of the full layout.
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence through sequence+3. The `Head` parameter is only set when a fragment is given,
    /// so the coming-soon call leaves it unset.
    /// </summary>
    void AddPageData(RenderTreeBuilder builder, int sequence, string titleKey, string descriptionKey, RenderFragment? head)
    {
        builder.OpenComponent<AppPageData>(sequence);
        builder.AddComponentParameter(sequence + 1, "PageTitle", Localizer[titleKey].Value);
        builder.AddComponentParameter(sequence + 2, "Description", Localizer[descriptionKey].Value);
        if (head is not null)
        {
            builder.AddComponentParameter(sequence + 3, "Head", head);
        }
        builder.CloseComponent();
    }

    // Opens the page wrapper and its hero section; the caller closes both.
    void OpenHero(RenderTreeBuilder builder, int sequence, string titleKey, string leadKey)
    {
        // `OpenScoped` takes three sequence numbers and `AddText` six. With sequence 10, the div
        // uses 10–12, the section 13–15, the span 16–18, its text 19, the title 20–25 and the lead
        // 26–31, leaving 40 free for the caller.
        OpenScoped(builder, sequence, "div", "ah-page");
        OpenScoped(builder, sequence + 3, "section", "ah-hero");
        OpenScoped(builder, sequence + 6, "span", "ah-eyebrow");
        // The eyebrow always reads the "Pricing" key, whatever title key is passed.
        builder.AddContent(sequence + 9, Localizer["Pricing"].Value);
        builder.CloseElement();
        AddText(builder, sequence + 10, BitTypography.H2, Localizer[titleKey], element: "h1", cssClass: "ah-hero-title");
        AddText(builder, sequence + 16, BitTypography.Body1, Localizer[leadKey], foreground: BitColorKind.Secondary, cssClass: "ah-hero-lead");
    }

    // Opens a band section and writes its header; the caller closes the section.
    void OpenBand(RenderTreeBuilder builder, int sequence, string anchor, string titleKey, string? introKey = null, BitTypography introTypography = BitTypography.Body1)
    {
        OpenScoped(builder, sequence, "section", "ah-band");
        // For anchor "plans" the section gets id "ah-plans" and is labelled by "ah-plans-title",
        // an id this method does not write itself.
        builder.AddAttribute(sequence + 3, "id", $"ah-{anchor}");
        builder.AddAttribute(sequence + 4, "aria-labelledby", $"ah-{anchor}-title");
        OpenScoped(builder, sequence + 5, "header", "ah-band-head");
        builder.OpenComponent<AppHomeBandTitle>(sequence + 8);
        builder.AddComponentParameter(sequence + 9, "Anchor", anchor);
        builder.AddComponentParameter(sequence + 10, "Element", "h2");
        builder.AddComponentParameter(sequence + 11, "Text", Localizer[titleKey].Value);
        builder.CloseComponent();
        if (introKey is not null)
        {
            AddText(builder, sequence + 12, introTypography, Localizer[introKey], foreground: BitColorKind.Secondary);
        }
        // Closes only the header; the section stays open for the band's content.
        builder.CloseElement();
    }

    void AddBandNote(RenderTreeBuilder builder, int sequence, string iconName, BitColor color, string textKey)
    {
        // Self-contained: it opens and closes its own div, so the caller closes nothing.
        OpenScoped(builder, sequence, "div", "ah-band-note");
        builder.OpenComponent<BitIcon>(sequence + 3);
        builder.AddComponentParameter(sequence + 4, "IconName", iconName);
        builder.AddComponentParameter(sequence + 5, "Color", color);
        builder.AddComponentParameter(sequence + 6, "FontSize", "1.125rem");
        builder.AddComponentParameter(sequence + 7, "Class", "ah-band-note-icon");
        builder.CloseComponent();
        AddText(builder, sequence + 8, BitTypography.Body2, Localizer[textKey], foreground: BitColorKind.Secondary);
        builder.CloseElement();
    }

    void AddTotal(RenderTreeBuilder builder, int sequence, string amount)
    {
        // The amount arrives already formatted; this only pairs it with the localized per-month
        // label inside a `bdi`.
        OpenScoped(builder, sequence, "div", "pr-total");
        OpenScoped(builder, sequence + 3, "span");
        builder.AddContent(sequence + 6, Localizer["PricingSavingMonth"].Value);
        builder.CloseElement();
        OpenScoped(builder, sequence + 7, "bdi", "app-latin-digits");
        builder.AddContent(sequence + 10, amount);
        builder.CloseElement();
        builder.CloseElement();
    }

    static void AddCostLine(RenderTreeBuilder builder, int sequence, AppPricingCostLine line, string lineClass, string? paidTo, string amountClass, string? amount)
    {
        // Lines are keyed by `Kind`, which also builds the dot class ("is-" plus kind), so kinds
        // must be distinct within each bill.
        OpenScoped(builder, sequence, "li", lineClass);
        builder.SetKey(line.Kind);
        OpenScoped(builder, sequence + 3, "span", "pr-dot is-" + line.Kind);
        builder.AddAttribute(sequence + 6, "aria-hidden", "true");
        builder.CloseElement();
        // A literal newline between the inline spans gives a whitespace text node, as line breaks
        // in hand-written markup would.
        builder.AddMarkupContent(sequence + 7, "\n");
        OpenScoped(builder, sequence + 8, "span", "pr-who");
        OpenScoped(builder, sequence + 11, "span", "pr-what");
        builder.AddContent(sequence + 14, line.Label);
        builder.CloseElement();
        OpenScoped(builder, sequence + 15, "span", "pr-to");
        builder.AddContent(sequence + 18, paidTo);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 19, "\n");
        // The caller supplies the amount class so the builder bill can add "is-included" while our
        // bill passes a fixed class.
        OpenScoped(builder, sequence + 20, "bdi", amountClass);
        builder.AddContent(sequence + 23, amount);
        builder.CloseElement();
        builder.CloseElement();
    }

    static void AddTiles(RenderTreeBuilder builder, int sequence, AppHomeTile[] tiles)
    {
        builder.OpenComponent<AppHomeTiles>(sequence);
        builder.AddComponentParameter(sequence + 1, "Tiles", tiles);
        // Tile headings are h3 because every band title here is an h2.
        builder.AddComponentParameter(sequence + 2, "HeadingElement", "h3");
        builder.CloseComponent();
    }

    static void AddCheck(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<BitIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "IconName", "CheckMark");
        builder.AddComponentParameter(sequence + 2, "Color", BitColor.Success);
        builder.AddComponentParameter(sequence + 3, "Size", BitSize.Small);
        builder.AddComponentParameter(sequence + 4, "Class", "pr-check");
        builder.CloseComponent();
    }

    static void AddButton(RenderTreeBuilder builder, int sequence, string href, string iconName, string? text, BitVariant? variant = null, string? cssClass = null)
    {
        // Optional parameters are only added when given, so the button keeps its own defaults;
        // their sequence slots stay reserved either way, so the numbering never shifts.
        builder.OpenComponent<BitButton>(sequence);
        if (variant is not null)
        {
            builder.AddComponentParameter(sequence + 1, "Variant", variant.Value);
        }
        builder.AddComponentParameter(sequence + 2, "Href", href);
        builder.AddComponentParameter(sequence + 3, "IconName", iconName);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(sequence + 4, "Class", cssClass);
        }
        // The text is captured by the fragment and rendered as the button's child content.
        builder.AddComponentParameter(sequence + 5, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    static void AddText(RenderTreeBuilder builder, int sequence, BitTypography typography, string? text, string? element = null, BitColorKind? foreground = null, string? cssClass = null)
    {
        // Offsets run from sequence to sequence+5, which is why callers place consecutive
        // `AddText` calls six apart (430 and 436, 503 and 509).
        builder.OpenComponent<BitText>(sequence);
        builder.AddComponentParameter(sequence + 1, "Typography", typography);
        if (element is not null)
        {
            builder.AddComponentParameter(sequence + 2, "Element", element);
        }
        if (foreground is not null)
        {
            builder.AddComponentParameter(sequence + 3, "Foreground", foreground.Value);
        }
        if (cssClass is not null)
        {
            builder.AddComponentParameter(sequence + 4, "Class", cssClass);
        }
        builder.AddComponentParameter(sequence + 5, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    static void OpenScoped(RenderTreeBuilder builder, int sequence, string element, string? cssClass = null)
    {
        // The element is left open; every caller must close it with `CloseElement`.
        builder.OpenElement(sequence, element);
        if (cssClass is not null)
        {
            builder.AddAttribute(sequence + 1, "class", cssClass);
        }
        // The scope attribute is added with no value to every element built here, so selectors in
        // the isolated stylesheet match this hand-built markup.
        builder.AddAttribute(sequence + 2, CssScope);
    }
}
