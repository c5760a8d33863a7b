/*
 * Holds the euro prices and per-person example costs behind the pricing page, and renders the same
 * page as Markdown. The constants are formatted through Euros and passed as format arguments into
 * localized strings. The static builders turn a localizer into the page's cards, tiles, cost lines
 * and question pairs. Markdown then calls those builders in page order, along with
 * AppHomeCostCalculator's paid and free lists, and appends everything to one StringBuilder.
 * Section writes the tile lists and Literal escapes text that may hold asterisks. The three
 * example totals are computed properties, so the saving table's totals row follows the constants.
 */
using System;
using System.Linq;
using System.Text;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>
/// The prices shown on the pricing page, in euros, and the same page written as Markdown.
/// </summary>
public static class AppPricing
{
    public const string MarkdownUrl = "/pricing.md";

    public const int TeamProjects = 3;
    /// <summary>
    /// TrialDays, RefundDays and LifetimeSeats reach the page only as format arguments to the
    /// answers in Questions. Changing one of them changes the answer text without editing the
    /// resource strings.
    /// </summary>
    public const int TrialDays = 30;
    public const int RefundDays = 30;
    public const int LifetimeSeats = 500;

    /// <summary>Team: €10 per person a month, or €100 a year.</summary>
    public const decimal TeamMonthly = 10;
    /// <summary>
    /// The yearly price is ten times the monthly one: 100 = 10 × 10, the same ratio as Company's
    /// 2000 = 10 × 200.
    /// </summary>
    public const decimal TeamYearly = 100;

    /// <summary>Company: €200 per person a month, or €2,000 a year.</summary>
    public const decimal CompanyMonthly = 200;
    public const decimal CompanyYearly = 2000;

    /// <summary>
    /// One person, kept forever. A team or a company pays the same amount, once for each person it kept.
    /// </summary>
    public const decimal LifetimeTeam = 240;
    /// <summary>
    /// Each lifetime price is 24 times its monthly price: 240 = 24 × 10 and 4800 = 24 × 200.
    /// </summary>
    public const decimal LifetimeCompany = 4800;

    /// <summary>What one person pays a builder for AI and hosting in one month.</summary>
    public const decimal ExampleBuilderAi = 240;
    /// <summary>
    /// These two amounts make up ExampleBuilderTotal, 240 + 30 = 270, which is shown as the builder
    /// column's total in the Markdown table.
    /// </summary>
    public const decimal ExampleBuilderHosting = 30;

    /// <summary>What one person pays for their own AI and server in one month.</summary>
    public const decimal ExampleOwnAi = 100;
    /// <summary>
    /// The fractional part matters for display. Euros(4.40m) sees that 4.40 is not equal to
    /// Truncate(4.40) = 4, so it prints "€4.40" rather than "€4".
    /// </summary>
    public const decimal ExampleOwnServer = 4.40m;

    /// <summary>Shown only outside production.</summary>
    public static bool IsShown => !AppEnvironment.IsProduction();

    /// <summary>Euro amount in the invariant culture: whole amounts without decimals, others with two. Not for input fields.</summary>
    public static string Euros(decimal euros)
    {
        // The format is chosen by checking whether truncation changes the value. For example, 2000
        // gives "€2,000", because N0 in the invariant culture adds a thousands comma, while 155.60
        // gives "€155.60". The symbol is prefixed by hand, so no culture's currency rules apply.
        return "€" + euros.ToString(euros == decimal.Truncate(euros) ? "N0" : "N2", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The Free, Team and Company plan cards.</summary>
    public static AppPricingPlan[] Plans(IStringLocalizer<AppStrings> l) =>
    [
        new(l["PricingPlanFreeName"], l["PricingPlanFreeAudience"], Euros(0), null, null,
            [l["PricingUpToProjects", 3], l["PricingPlanFreeEverything"], l["PricingPlanFreeRenewed"]], false),

        new(l["PricingPlanTeamName"], l["PricingUpToProjects", 3],
            Euros(TeamMonthly), l["PricingPerMonth"], l["PricingOrAYear", Euros(TeamYearly)],
            [l["PricingPlanTeamUpgrades"], l["PricingPlanTeamSkills"], l["PricingPlanTeamWatched"]], true),

        new(l["PricingPlanCompanyName"], l["PricingPlanCompanyAudience"],
            Euros(CompanyMonthly), l["PricingPerMonth"], l["PricingOrAYear", Euros(CompanyYearly)],
            [l["PricingPlanCompanyNoLimit"], l["PricingPlanCompanyEverything"], l["PricingPlanCompanyOwn"]], false),
    ];

    /// <summary>The people behind some of the apps fabric makes.</summary>
    public static AppHomeTile[] Examples(IStringLocalizer<AppStrings> l) =>
    [
        new("Education", l["PricingExampleStudentTitle"], l["PricingExampleStudentText"], Euros(0), null),
        new("People", l["PricingExampleFoundersTitle"], l["PricingExampleFoundersText"], l["PricingAMonth", Euros(TeamMonthly)], null),
        new("CityNext", l["PricingExampleCompanyTitle"], l["PricingExampleCompanyText"], l["PricingAMonth", Euros(CompanyMonthly)], null),
        new("Contact", l["PricingExampleFreelancerTitle"], l["PricingExampleFreelancerText"], l["PricingAMonth", Euros(TeamMonthly)], null),
    ];

    /// <summary>One month's costs, line by line, with a builder and with fabric.</summary>
    public static AppPricingCostLine[] Saving(IStringLocalizer<AppStrings> l) =>
    [
        new("ai", l["PricingSavingAi"], Euros(ExampleBuilderAi), l["PricingSavingShareIncluded"], Euros(ExampleOwnAi), l["PricingSavingAiMakers"]),
        new("hosting", l["PricingSavingHosting"], Euros(ExampleBuilderHosting), l["PricingSavingShareIncluded"], Euros(4.40m), l["PricingSavingHost"]),
        new("build", l["PricingSavingBuild"], null, l["PricingSavingOnBuilder"], Euros(0), l["PricingSavingOwnComputer"]),
        new("license", l["PricingSavingLicense"], null, null, Euros(TeamMonthly), "bit Fabric"),
    ];

    /// <summary>One person's month with a builder: AI and hosting.</summary>
    public static decimal ExampleBuilderTotal => ExampleBuilderAi + ExampleBuilderHosting;

    /// <summary>One person's month with fabric: their own AI and server, and one seat.</summary>
    public static decimal ExampleFabricTotal => ExampleOwnAi + ExampleOwnServer + TeamMonthly;

    /// <summary>
    /// Traced with the constants: ExampleBuilderTotal is 240 + 30 = 270 and ExampleFabricTotal is
    /// 100 + 4.40 + 10 = 114.40, so the amount kept is 155.60. Markdown shows this as "€155.60"
    /// through PricingSavingKept.
    /// </summary>
    public static decimal ExampleKept => ExampleBuilderTotal - ExampleFabricTotal;

    /// <summary>Why each cost moves only when building does, and the share fabric takes.</summary>
    public static string[] SavingWhy(IStringLocalizer<AppStrings> l) =>
    [
        l["PricingSavingWhyAi"],
        l["PricingSavingWhyServer", Euros(ExampleOwnServer)],
        l["PricingSavingWhyTests"],
        l["PricingSavingWhyBills"],
    ];

    /// <summary>The features that exist only while the annual license is paid.</summary>
    public static AppHomeTile[] License(IStringLocalizer<AppStrings> l) =>
    [
        new("Sync", l["PricingLicenseUpgradesTitle"], l["PricingLicenseUpgradesText"]),
        new("Robot", l["PricingLicenseSkillsTitle"], l["PricingLicenseSkillsText"]),
        new("Health", l["PricingLicenseWatchedTitle"], l["PricingLicenseWatchedText"]),
        new("Unlock", l["PricingLicenseOpenTitle"], l["PricingLicenseOpenText"]),
    ];

    /// <summary>Plain sentences under "What you always keep".</summary>
    public static AppHomeTile[] Always(IStringLocalizer<AppStrings> localizer) =>
    [
        new("Code", localizer["PricingAlwaysYoursTitle"], localizer["PricingAlwaysYoursText"]),
        new("Lock", localizer["PricingAlwaysNeverSeesTitle"], localizer["PricingAlwaysNeverSeesText"]),
        new("Robot", localizer["PricingNoCreditsTitle"], localizer["PricingNoCreditsText"]),
        new("Server", localizer["PricingAlwaysKeepsWorkingTitle"], localizer["PricingAlwaysKeepsWorkingText"]),
    ];

    /// <summary>The AI plan tile.</summary>
    public static AppHomeTile AiPlan(IStringLocalizer<AppStrings> localizer) =>
        new("Robot", localizer["PricingAiPlanTitle"], localizer["PricingAiPlanText"], localizer["PricingAiPlanValue"]);

    /// <summary>The question and answer pairs, as the page lists them.</summary>
    public static (string Question, string Answer)[] Questions(IStringLocalizer<AppStrings> l) =>
    [
        (l["PricingQuestionProject"], l["PricingAnswerProject"]),
        (l["PricingQuestionCheaper"], l["PricingAnswerCheaper", Euros(TeamMonthly), Euros(CompanyMonthly)]),
        (l["PricingQuestionCantPay"], l["PricingAnswerCantPay"]),
        (l["PricingQuestionFreeLicense"], l["PricingAnswerFreeLicense", TrialDays]),
        (l["PricingQuestionStop"], l["PricingAnswerStop"]),
        (l["PricingQuestionClients"], l["PricingAnswerClients", Euros(TeamMonthly), Euros(CompanyMonthly)]),
        (l["PricingQuestionForLife"], l["PricingAnswerForLife", LifetimeSeats, Euros(LifetimeTeam), Euros(LifetimeCompany)]),
        (l["PricingQuestionRefund"], l["PricingAnswerRefund", RefundDays]),
        (l["PricingQuestionInvoice"], l["PricingAnswerInvoice"]),
        (l["PricingQuestionBetaEnds"], l["PricingAnswerBetaEnds"]),
        (l["PricingQuestionFree"], l["PricingAnswerFree"]),
        (l["PricingQuestionAccount"], l["PricingAnswerAccount"]),
        (l["PricingQuestionEarn"], l["PricingAnswerEarn"]),
    ];

    /// <summary>The pricing page as Markdown.</summary>
    public static string Markdown(IStringLocalizer<AppStrings> localizer, string pageUrl, string getStartedUrl)
    {
        // The whole page is built in this one buffer, in the same order as the page's sections.
        // Every AppendLine adds Environment.NewLine until the final normalization.
        var md = new StringBuilder();

        md.Append("# ").AppendLine(localizer["PricingTitle"]).AppendLine();
        md.Append("> ").AppendLine(localizer["PricingLead"]).AppendLine();

        // A Markdown link back to the rendered page, so a reader of the text version can find it.
        md.Append('[').Append(localizer["PricingPageTitle"]).Append("](").Append(pageUrl).AppendLine(")").AppendLine();

        md.Append("## ").AppendLine(localizer["PricingPlansTitle"]).AppendLine();
        md.AppendLine(localizer["PricingPlansNote"]).AppendLine();

        // Each plan card becomes a level-three heading with its price, followed by a sentence and
        // a bullet per included item. The Free card has no Period and no Note, so its heading is
        // only name and price, and its sentence is only the audience plus a closing period.
        foreach (var card in Plans(localizer))
        {
            md.Append("### ").Append(card.Name).Append(": ").Append(card.Price);
            if (card.Period is not null) md.Append(' ').Append(card.Period);
            md.AppendLine().AppendLine();
            md.Append(card.Audience);
            // When a Note exists, it joins the audience in the same sentence after ". ". The
            // trailing period below closes whichever form was written.
            if (card.Note is not null) md.Append(". ").Append(card.Note);
            md.AppendLine(".").AppendLine();

            foreach (var item in card.Includes)
            {
                md.Append("- ").AppendLine(item);
            }

            md.AppendLine();
        }

        Section(md, localizer["PricingExamplesTitle"], localizer["PricingExamplesIntro"], Examples(localizer));

        md.Append("## ").AppendLine(localizer["PricingSavingTitle"]).AppendLine();
        md.AppendLine(localizer["PricingSavingIntro"]).AppendLine();
        // The header's first cell is left empty, because the first column holds row labels, not a
        // heading.
        md.Append("| | ").Append(localizer["PricingSavingBuilder"]).Append(" | ").Append(localizer["PricingSavingFabric"]).AppendLine(" |");
        md.AppendLine("| --- | --- | --- |");
        foreach (var line in Saving(localizer))
        {
            // Three cases decide the builder cell. If there is no BuilderNote, a dash is written,
            // as for the license row. If there is a note but no amount, the
            // PricingSavingInItsPrice text stands in for the amount, as for the build row.
            // Otherwise the amount is followed by the note in brackets, as for the AI and hosting
            // rows.
            var builder = line.BuilderNote is null ? "–" : $"{line.BuilderAmount ?? localizer["PricingSavingInItsPrice"].Value} ({line.BuilderNote})";
            md.Append("| ").Append(line.Label).Append(" | ").Append(builder).Append(" | ").Append(line.FabricAmount).Append(" (").Append(line.FabricPaidTo).AppendLine(") |");
        }
        // The bold totals come from the derived properties, €270 and €114.40, and are not summed
        // from the table cells above.
        md.Append("| **").Append(localizer["PricingSavingMonth"]).Append("** | **").Append(Euros(ExampleBuilderTotal)).Append("** | **").Append(Euros(ExampleFabricTotal)).AppendLine("** |").AppendLine();
        md.AppendLine(localizer["PricingSavingKept", Euros(ExampleKept)]).AppendLine();
        foreach (var line in SavingWhy(localizer))
        {
            md.Append("- ").AppendLine(line);
        }
        md.AppendLine().AppendLine(localizer["PricingSavingHonest"]).AppendLine();

        Section(md, localizer["PricingLicenseTitle"], localizer["PricingLicenseIntro"], License(localizer));
        Section(md, localizer["PricingAlwaysTitle"], null, Always(localizer));
        // The single AiPlan tile is wrapped in an array so Section can render it. Because that
        // tile carries a Value, its bullet gets ": value" after the title.
        Section(md, localizer["PricingOthersTitle"], localizer["PricingOthersIntro"], [AiPlan(localizer)]);

        var calc = AppHomeCostCalculator.PaidOf(localizer);
        var month = localizer["AppHomeCostPerMonth"].Value;
        md.Append("### ").AppendLine(localizer["AppHomeCostTitle"]).AppendLine();
        md.AppendLine(localizer["AppHomeCostIntro"]).AppendLine();
        // The headline sums Euros only over items whose StartsOn is true. Every item is still
        // listed below, and the ones left out of this sum are marked there.
        md.Append("**€").Append(calc.Where(item => item.StartsOn).Sum(item => item.Euros)).Append(' ').Append(month).AppendLine("**").AppendLine();
        foreach (var item in calc)
        {
            md.Append("- **").Append(item.Title).Append("**");
            if (item.IsOptional) md.Append(" (").Append(localizer["AppHomeCostOptional"]).Append(')');
            // The amount is appended as a raw decimal after a hand-written euro sign, not through
            // Euros.
            md.Append(": €").Append(item.Euros).Append(' ').Append(month);
            // A fee paid once is not in the monthly total, so the markdown says it plainly too.
            if (!item.StartsOn) md.Append(", ").Append(localizer["PricingNotInTotal"]);
            md.Append(". ");
            if (item.Spec is not null) md.Append(item.Spec).Append(". ");
            // Item text goes through Literal, so an asterisk in the translation cannot open or
            // close bold text in the output.
            md.AppendLine(Literal(item.Text));
        }
        md.AppendLine().AppendLine(Literal(localizer["AppHomeCostFootnote"])).AppendLine();

        md.Append("#### ").AppendLine(localizer["AppHomeCostFreeTitle"]).AppendLine();
        md.AppendLine(localizer["AppHomeCostFreeIntro"]).AppendLine();
        // FreeOf yields name and price pairs. A null price gives a bullet with the bold name only,
        // since AppendLine(string.Empty) just ends the line.
        foreach (var (name, price) in AppHomeCostCalculator.FreeOf(localizer))
        {
            md.Append("- **").Append(name).Append("**");
            md.AppendLine(price is null ? string.Empty : ": " + price);
        }
        md.AppendLine().AppendLine(localizer["AppHomeCostMinimum"]).AppendLine();

        md.Append("## ").AppendLine(localizer["PricingQuestionsTitle"]).AppendLine();
        // Each question becomes its own level-three heading under the questions section, with its
        // answer as the paragraph after it.
        foreach (var (q, a) in Questions(localizer))
        {
            md.Append("### ").AppendLine(q).AppendLine();
            md.AppendLine(a).AppendLine();
        }

        md.Append("## ").AppendLine(localizer["AppHomeFinalTitle"]).AppendLine();
        md.AppendLine(localizer["AppHomeFinalText"]).AppendLine();
        // The closing call-to-action link ends the document. No blank line follows it, so the
        // output ends with a single newline.
        md.Append('[').Append(localizer["AppHomeGetStarted"]).Append("](").Append(getStartedUrl).AppendLine(")");

        // AppendLine writes Environment.NewLine, which differs across platforms. Normalizing to
        // "\n" makes the output identical on every host, including any line breaks inside the
        // localized strings.
        return md.ToString().ReplaceLineEndings("\n");
    }

    /// <summary>Escapes asterisks so that Markdown shows them as ordinary text.</summary>
    static string Literal(string text) => text.Replace("*", @"\*", StringComparison.Ordinal);

    /// <summary>Writes a markdown section: a heading, an optional intro, and a bullet per tile.</summary>
    static void Section(StringBuilder md, string title, string? intro, AppHomeTile[] tiles)
    {
        md.Append("## ").AppendLine(title).AppendLine();
        if (intro is not null) md.AppendLine(intro).AppendLine();
        foreach (var tile in tiles)
        {
            md.Append("- **").Append(tile.Title).Append("**");
            if (tile.Value is not null) md.Append(": ").Append(tile.Value);
            md.Append(". ").AppendLine(tile.Text);
        }
        md.AppendLine();
    }
}
