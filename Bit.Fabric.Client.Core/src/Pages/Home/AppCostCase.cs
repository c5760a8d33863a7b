using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>One question + a plain-language answer + the ids of the <see cref="AppCostSource"/> entries that back it.</summary>
public sealed record AppCostQuestion(string Question, string Answer, string[] Sources);

/// <summary>
/// Everything the /cost page says about what the product costs: the two models compared, how the
/// product was built, and the questions a buyer asks. <see cref="Markdown"/> renders the same
/// content as a Markdown document.
/// </summary>
public static class AppCostCase
{
    /// <summary>
    /// The path at which the Markdown rendering is served.
    /// </summary>
    public const string MarkdownUrl = "/cost.md";

    // The two models compared and the figures the page quotes. Figures, not strings to translate.
    public const string Sonnet = "Sonnet 5.5";
    public const string Opus = "Opus 5.5";
    /// <summary>
    /// Kept as display strings with their percent sign; they are passed straight into localized
    /// sentences.
    /// </summary>
    public const string SonnetSolved = "87.6%";
    public const string OpusSolved = "87.4%";
    public const string MorePerTask = "7%";
    public const string FewerOutputTokens = "76%";

    /// <summary>
    /// A DateOnly; the date text the Markdown prints comes from the CostReadDate resource, not from
    /// this value.
    /// </summary>
    public static readonly DateOnly ReadOn = new(2026, 11, 21);

    /// <summary>
    /// Token prices in dollars, input then output; TokenPrices and TaskCosts divide by these, so
    /// the Opus figures must stay non-zero.
    /// </summary>
    public const decimal SonnetInput = 2m;
    public const decimal SonnetOutput = 10m;
    public const decimal OpusInput = 4m;
    public const decimal OpusOutput = 20m;
    /// <summary>
    /// Per-task costs in dollars; Dollars prints 0.11 as $0.11 and 0.12 as $0.12.
    /// </summary>
    public const decimal SonnetPerTask = 0.11m;
    public const decimal OpusPerTask = 0.12m;

    /// <summary>
    /// The order of this array is the numbering: NumberOf and the numbered list in Markdown both
    /// count from its position, so reordering entries renumbers every bracketed reference on the
    /// page and in /cost.md.
    /// </summary>
    public static AppCostSource[] Sources(IStringLocalizer<AppStrings> l) =>
    [
        new("ANT-2",
            "Anthropic documentation: Optimizing for cost and intelligence",
            "https://platform.claude.com/docs/en/about-claude/models/optimizing-for-cost-and-intelligence"),
        new("ANT-3",
            "Anthropic documentation: Pricing",
            "https://platform.claude.com/docs/en/about-claude/pricing"),
        new("ANT-1",
            "Anthropic: Introducing Claude Opus 4.5",
            "https://www.anthropic.com/news/claude-opus-4-5",
            PublishedOn: l["CostOpus45Date"]),
        new("AG-1",
            "Claude pricing",
            "https://claude.com/pricing"),
    ];

    /// <summary>The 1-based number a bracketed reference puts after a sentence.</summary>
    public static int NumberOf(IStringLocalizer<AppStrings> l, string id) =>
        Array.FindIndex(Sources(l), source => source.Id == id) + 1;

    /// <summary>
    /// A dollar figure in the <c>$2 / $10</c> style prices are written in: whole amounts without
    /// decimals, <c>$2</c>, and others with two, <c>$0.11</c>.
    /// </summary>
    public static string Dollars(decimal dollars) =>
        "$" + dollars.ToString(dollars == decimal.Truncate(dollars) ? "N0" : "N2", CultureInfo.InvariantCulture);

    // What the product ships with, one tile each.
    public static AppHomeTile[] Built(IStringLocalizer<AppStrings> l) =>
    [
        new("Fingerprint", l["AppHomeDayOneIdentity"], l["AppHomeDayOneIdentityText"]),

        new("Org", l["AppHomeManyCompaniesOneApp"], l["AppHomeDayOneTenantsText"]),

        new("BarChartVerticalFill", l["NewProjectSummaryLiveDashboard"],
            l["AppHomeTheBackOfficeForYouAndYourTeamInThe"]),

        new("LocaleLanguage", l["AppHomeDayOneLanguages"], l["AppHomeDayOneLanguagesText"]),

        new("CloudDownload", l["AppHomeWorksOffline"],
            l["AppHomeItKeepsWorkingWithoutAConnectionAnd"]),

        new("ShieldSolid", l["AppHomeGDPRFriendly"],
            l["AppHomeUsersChooseWhatTheyAllowDownload"]),

        new("Devices3", l["CostBuiltPlatforms"], l["CostBuiltPlatformsText"]),

        new("CheckList", l["CostBuiltTests"], l["CostBuiltTestsText"]),
    ];

    // One pass at a thin spec from scratch.
    public static string[] Trial(IStringLocalizer<AppStrings> l) =>
    [
        l["CostTrialPrompt"],
        l["CostTrialBuilt"],
        l["CostTrialNotIt"],
        l["CostTrialAgain"],
        l["CostTrialBroke"],
    ];

    // The loop this product was built with, step by step.
    public static AppCostStep[] Way(IStringLocalizer<AppStrings> l) =>
    [
        new("Comment", l["CostWayPlan"], l["CostWayPlanText"]),

        new("Devices2", l["CostWayShow"], l["CostWayShowText"]),

        new("Code", l["CostWayBuild"], l["CostWayBuildText"]),

        new("CheckListCheck", l["CostWayCheck"], l["CostWayCheckText"]),

        new("CompletedSolid", l["CostWayDone"], l["CostWayDoneText"]),
    ];

    // The per-token prices, input / output, with bar widths relative to the dearer model.
    public static AppCostBar[] TokenPrices() =>
    [
        new(Sonnet, Setting: null, Dollars(SonnetInput) + " / " + Dollars(SonnetOutput),
            (double)(SonnetInput / OpusInput), false),
        new(Opus, Setting: null, Dollars(OpusInput) + " / " + Dollars(OpusOutput), Width: 1, true),
    ];

    /// <summary>
    /// The per-task costs: Sonnet at its default effort and Opus at low effort, with bar widths
    /// relative to the dearer one.
    /// </summary>
    public static AppCostBar[] TaskCosts(IStringLocalizer<AppStrings> l) =>
    [
        new(Sonnet, l["CostModelsDefaultEffort"], Dollars(SonnetPerTask),
            (double)SonnetPerTask / (double)OpusPerTask, false),

        new(Opus, l["CostModelsLowEffort"], Dollars(OpusPerTask), Width: 1, true),
    ];

    /// <summary>The sentence the TaskCosts graph carries: how much more, and how many more times right.</summary>
    public static string TaskLine(IStringLocalizer<AppStrings> l) =>
        l["CostModelsTaskLine", MorePerTask, SonnetSolved, OpusSolved];

    // The sentence on how many fewer output tokens the model uses.
    public static string Earlier(IStringLocalizer<AppStrings> l) =>
        l["CostModelsEarlier", FewerOutputTokens];

    /// <summary>
    /// Source ids here must match an Id in Sources; an id that is not found gives Array.FindIndex
    /// -1, so NumberOf returns 0 and the reference prints as [0].
    /// </summary>
    public static AppCostQuestion[] Questions(IStringLocalizer<AppStrings> l) =>
    [
        new(l["CompareQuestionTokens"], l["CompareAnswerTokens"], ["AG-1"]),

        new(l["CompareQuestionCheaper"], l["CompareAnswerCheaper"], []),

        new(l["CostQuestionPay"], l["CostAnswerPay"], []),

        new(l["CostQuestionModel"], l["CostAnswerModel"], ["ANT-2"]),
    ];

    /// <summary>
    /// /cost.md: the same parts, with the same figures, and the same questions and sources the
    /// rendered page shows.
    /// </summary>
    public static string Markdown(IStringLocalizer<AppStrings> l, string pageUrl, string pricingUrl,
        string getStartedUrl)
    {
        var builder = new System.Text.StringBuilder();

        builder.Append("# ").AppendLine(l["CostTitle"]).AppendLine();

        builder.AppendLine(l["CostLead"]).AppendLine();
        builder.Append("The page: ").AppendLine(pageUrl).AppendLine();

        builder.Append("## 1. ").AppendLine(l["CostModelsTitle"]).AppendLine();

        // Append rather than AppendLine, so the bracketed reference sits on the same line as the
        // sentence it backs.
        builder.Append(l["CostModelsIntro"])
               .AppendLine(Brackets(["ANT-2"]))
               .AppendLine();
        // The reference comes after the closing bold marker so it is not rendered bold.
        builder.Append("**").Append(l["CostModelsTokenTitle"]).Append("**")
               .AppendLine(Brackets(["ANT-3"]))
               .AppendLine();

        // Token bars carry a null Setting, so only the model and the figure are written here.
        foreach (var bar in TokenPrices())
        {
            builder.Append("- ").Append(bar.Model).Append(": ").AppendLine(bar.Figure);
        }

        // The blank line first closes the bullet list, so the next sentence is not read as part of
        // the last item.
        builder.AppendLine()
               .AppendLine(l["CostModelsTokenLine"])
               .AppendLine();

        builder.Append("**").Append(l["CostModelsTaskTitle"]).Append("**")
               .AppendLine(Brackets(["ANT-2"]))
               .AppendLine();

        foreach (var bar in TaskCosts(l))
        {
            // Setting is always set for task bars, so each line reads like "- Sonnet 5.5 <effort>:
            // $0.11".
            builder.Append("- ").Append(bar.Model).Append(' ').Append(bar.Setting).Append(": ")
                   .AppendLine(bar.Figure);
        }

        builder.AppendLine()
               .AppendLine(TaskLine(l))
               .AppendLine();
        builder.Append(Earlier(l))
               .AppendLine(Brackets(["ANT-1"]))
               .AppendLine();
        builder.AppendLine(l["CostModelsWhy"])
               .AppendLine();

        builder.Append("## 2. ").AppendLine(l["CostProjectTitle"]).AppendLine();

        builder.AppendLine(l["CostProjectIntro"]).AppendLine();
        builder.Append("### ").AppendLine(l["CostBuiltTitle"]).AppendLine();
        builder.AppendLine(l["CostBuiltIntro"]).AppendLine();

        foreach (var tile in Built(l))
        {
            builder.Append("- **").Append(tile.Title).Append("**: ").AppendLine(tile.Text);
        }

        // Ends the tile list before the next heading.
        builder.AppendLine();

        builder.Append("### ").AppendLine(l["CostRoundsTitle"]).AppendLine();
        builder.AppendLine(l["CostRoundsIntro"]).AppendLine();

        // The trial steps are joined into one arrow chain, and CostTrialRepeat is appended after a
        // last arrow to show the loop starting over.
        builder.Append("**").Append(l["CostTrialTitle"]).Append("**: ")
               .Append(string.Join(" → ", Trial(l)))
               .Append(" → ")
               .AppendLine(l["CostTrialRepeat"])
               .AppendLine();

        builder.Append("**").Append(l["CostWayTitle"]).AppendLine("**:").AppendLine();

        // The Markdown list is numbered by hand, so the steps keep the order of Way.
        int step = 1;
        foreach (var row in Way(l))
        {
            builder.Append(step++).Append(". **").Append(row.Title).Append("**: ")
                   .AppendLine(row.Text);
        }

        builder.AppendLine().AppendLine(l["CostRoundsLine"]).AppendLine();

        builder.Append("## 3. ").AppendLine(l["CostLessTitle"]).AppendLine();
        builder.AppendLine(l["CostLessText"]).AppendLine();
        // pricingUrl is inserted as it stands; a ")" inside it would end the Markdown link early.
        builder.Append('[').Append(l["CostLessLink"]).Append("](").Append(pricingUrl).AppendLine(")")
               .AppendLine();

        builder.Append("## ").AppendLine(l["CompareQuestionsTitle"]).AppendLine();

        foreach (var question in Questions(l))
        {
            builder.Append("### ").AppendLine(question.Question).AppendLine();
            builder.Append(question.Answer)
                   .AppendLine(Brackets(question.Sources))
                   .AppendLine();
        }

        builder.Append("## ").AppendLine(l["CompareSourcesTitle"]).AppendLine();
        // The read date goes in as a plain string through .Value rather than as the
        // LocalizedString itself.
        builder.AppendLine(l["CostSourcesIntro", l["CostReadDate"].Value]).AppendLine();

        // Counts from 1 in the same order as Sources, which keeps each list number equal to what
        // NumberOf gives for that source.
        int number = 1;
        foreach (var source in Sources(l))
        {
            builder.Append(number++).Append(". [").Append(source.Name).Append("](")
                   .Append(source.Url).Append(')');
            // Only sources that carry a publication date get the extra sentence; the rest end
            // right after the link.
            if (source.PublishedOn is not null)
            {
                builder.Append(". ").Append(l["CostPublishedOn", source.PublishedOn]);
            }
            builder.AppendLine();
        }

        builder.AppendLine();

        builder.Append("## ").AppendLine(l["AppHomeFinalTitle"]).AppendLine();
        builder.AppendLine(l["AppHomeFinalText"]).AppendLine();

        builder.Append('[').Append(l["AppHomeGetStarted"]).Append("](")
               .Append(getStartedUrl).AppendLine(")");

        // Normalizes every line break to "\n" so the document comes out the same on every
        // platform, whatever Environment.NewLine the AppendLine calls used.
        return builder.ToString().ReplaceLineEndings("\n");

        // Each id becomes " [n]" with a leading space, so it can follow a sentence directly; an
        // empty id list gives an empty string and the sentence ends with no reference.
        string Brackets(string[] ids) => string.Concat(ids.Select(id =>
            " [" + NumberOf(l, id) + "]"));
    }
}
