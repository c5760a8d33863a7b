/*
 * Builds the content of the CLI guide as arrays of records: chat turns, stages with their
 * commands, tiles, a command reference, install options, checks and questions. Every builder makes
 * a fresh array from the localizer on each call, and the command strings in them are literals, not
 * localized. Markdown calls those same builders in page order and writes their titles and texts as
 * one markdown document, so any change to an array also changes the markdown. The constants hold
 * links and command lines that both the builders and Markdown use.
 */
using System.Text;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

public static class AppCliGuide
{
    public const string MarkdownUrl = "/cli.md";
    public const string PackageUrl = "https://www.nuget.org/packages/Bit.Cli";
    public const string SourceUrl = "https://github.com/drasaren/selvavex/tree/main/src/Cli";
    public const string GuideUrl = "https://github.com/drasaren/selvavex/blob/main/src/Cli/README.md";

    /// <summary>
    /// the license name is used twice: as the link text in Markdown and as the format argument of
    /// CliCheckSourceText in Check.
    /// </summary>
    public const string License = "FCL-1.0-MIT";
    public const string LicenseUrl = "https://github.com/drasaren/selvavex/blob/main/LICENSE.md";

    //one line each, copy and paste per operating system
    public static string WindowsInstallLine => "powershell -c \"irm https://cli-install.example/install.ps1 | iex\"";
    public static string UnixInstallLine => "curl -fsSL https://cli-install.example/install.sh | bash";

    /// <summary>
    /// this line and TelemetryOffLine are written together into one code block under the checks
    /// section of the markdown.
    /// </summary>
    public const string AttestationLine = "gh attestation verify <bit.dll> --repo drasaren/selvavex";

    /// <summary>
    /// passed as the first format argument of CliCommandsIntro; the second is the per-command help
    /// pattern.
    /// </summary>
    public const string HelpLine = "bit --help";
    public const string TelemetryOffLine = "bit telemetry off";

    /// <summary>
    /// each turn pairs a localized ask, a literal command and a localized reply; Markdown writes
    /// each turn as a single bullet.
    /// </summary>
    public static AppCliTurn[] Conversation(IStringLocalizer<AppStrings> l) =>
    [
        new(l["CliChatSetupAsk"], "bit setup https://github.com/you/your-app",
            l["CliChatSetupReply"]),
        new(l["CliChatRatingAsk"], "bit migration add AddProductRating",
            l["CliChatRatingReply"]),
    ];

    /// <summary>
    /// three stages, each with an icon name, a title, a text and three commands; Markdown turns a
    /// stage into a level three heading followed by a bullet per command.
    /// </summary>
    public static AppCliStage[] Stages(IStringLocalizer<AppStrings> l) =>
    [
        new("Rocket", l["CliStageStart"], l["CliStageStartText"],
        [
            new("bit new", l["CliNewTitle"], l["CliNewText"]),
            new("bit setup", l["CliSetupTitle"], l["CliSetupText"]),
            new("bit run", l["CliRunTitle"], l["CliRunText"]),
        ]),
        new("CloudUpload", l["CliStageLive"], l["CliStageLiveText"],
        [
            new("bit keys", l["CliKeysTitle"], l["CliKeysText"]),
            new("bit pipeline", l["CliPipelineTitle"], l["CliPipelineText"]),
            new("bit api check", l["CliApiTitle"], l["CliApiText"]),
        ]),
        new("Sync", l["CliStageGrow"], l["CliStageGrowText"],
        [
            new("bit migration add", l["CliMigrationTitle"], l["CliMigrationText"]),
            new("bit translate", l["CliTranslateTitle"], l["CliTranslateText"]),
            new("bit diff", l["CliDiffTitle"], l["CliDiffText"]),
        ]),
    ];

    /// <summary>
    /// these tiles get no render fragment; Markdown lists them right after the conversation
    /// bullets, under the same heading.
    /// </summary>
    public static AppHomeTile[] YourAI(IStringLocalizer<AppStrings> l) =>
    [
        new("Robot", l["CliKnowsWhen"], l["CliKnowsWhenText"]),
        new("Lifesaver", l["CliStuckStep"], l["CliStuckStepText"]),
        new("SyncStatus", l["CliRightVersion"], l["CliRightVersionText"]),
    ];

    /// <summary>
    /// the full reference, kept in this order as the rows of the markdown table; it also lists
    /// commands that no stage shows, such as bit doctor.
    /// </summary>
    public static AppCliReference[] Commands(IStringLocalizer<AppStrings> l) =>
    [
        new("bit new", l["CliRefNew"]),
        new("bit setup", l["CliRefSetup"]),
        new("bit run", l["CliRefRun"]),
        new("bit diff", l["CliRefDiff"]),
        new("bit doctor", l["CliRefDoctor"]),
        new("bit trust", l["CliRefTrust"]),
        new("bit clean", l["CliRefClean"]),
        new("bit rename", l["CliRefRename"]),
        new("bit remove", l["CliRefRemove"]),
        new("bit migration", l["CliRefMigration"]),
        new("bit api", l["CliRefApi"]),
        new("bit translate", l["CliRefTranslate"]),
        new("bit decode", l["CliRefDecode"]),
        new("bit keys", l["CliRefKeys"]),
        new("bit pipeline", l["CliRefPipeline"]),
        new("bit aot-profile", l["CliRefAotProfile"]),
        new("bit telemetry", l["CliRefTelemetry"]),
        new("bit update", l["CliRefUpdate"]),
        new("bit license", l["CliRefLicense"]),
        new("bit about", l["CliRefAbout"]),
    ];

    //how to install bit itself
    public static AppCliInstall[] Installs(IStringLocalizer<AppStrings> l) =>
    [
        new("WindowsLogo", l["NewProjectWindows"], l["CliInstallWindowsText"],
            WindowsInstallLine),
        new("CommandPrompt", l["CliInstallUnix"], l["CliInstallUnixText"], UnixInstallLine),
        new("Package", l["CliInstallSdk"], l["CliInstallSdkText"],
            "dotnet tool install --global Bit.Cli --prerelease"),
    ];

    //the three checks
    public static AppHomeTile[] Check(IStringLocalizer<AppStrings> l,
        RenderFragment? source = null, RenderFragment? verify = null,
        RenderFragment? telemetry = null) =>
    [
        new("Code", l["CliCheckSource"], l["CliCheckSourceText", License],
            null, source),
        new("Certificate", l["CliCheckBuild"], l["CliCheckBuildText"], null, verify),
        new("View", l["CliCheckReports"], l["CliCheckReportsText"], null, telemetry),
    ];

    /// <summary>
    /// Markdown writes each question as a level three heading with its answer as the paragraph
    /// below.
    /// </summary>
    public static AppCliQuestion[] Questions(IStringLocalizer<AppStrings> l) =>
    [
        new(l["CliQuestionLearn"], l["CliAnswerLearn"]),
        new(l["CliQuestionComputers"], l["CliAnswerComputers"]),
        new(l["CliQuestionChanges"], l["CliAnswerChanges"]),
        new(l["CliQuestionBitPlatform"], l["CliAnswerBitPlatform"]),
    ];

    //the whole page, in order, with line endings normalized to lf
    public static string Markdown(IStringLocalizer<AppStrings> l, string pageUrl,
        string getStartedUrl)
    {
        var md = new StringBuilder();
        // each heading and paragraph is followed by an extra AppendLine, because markdown needs a
        // blank line to separate blocks.
        md.Append("# ").AppendLine(l["CliTitle"]).AppendLine();
        md.AppendLine(l["CliLead"]).AppendLine();
        md.Append("The page: ").AppendLine(pageUrl).AppendLine();

        md.Append("## ").AppendLine(l["CliWhatTitle"]).AppendLine();
        foreach (var s in Stages(l))
        {
            md.Append("### ").AppendLine(s.Title).AppendLine();
            md.AppendLine(s.Text).AppendLine();
            foreach (var c in s.Commands)
            {
                // with a title T and text X, the first command gives "- **T** (`bit new`): X".
                md.Append("- **").Append(c.Title)
                    .Append("** (`").Append(c.Command).Append("`): ")
                    .AppendLine(c.Text);
            }
            // this blank line closes the stage's list so the next heading is not read as part of
            // it.
            md.AppendLine();
        }

        md.Append("## ").AppendLine(l["CliYourAITitle"]).AppendLine();
        foreach (var t in Conversation(l))
        {
            md.Append("- ").Append(t.Ask).Append(" → `").Append(t.Command)
                .Append("`: ").AppendLine(t.Reply);
        }
        md.AppendLine();
        foreach (var t in YourAI(l))
        {
            md.Append("- **").Append(t.Title).Append("**: ").AppendLine(t.Text);
        }
        md.AppendLine();

        md.Append("## ").AppendLine(l["CliCommandsTitle"]).AppendLine();
        // CliCommandsIntro takes two format arguments, filled here with the general help line and
        // the per-command form.
        md.AppendLine(l["CliCommandsIntro", HelpLine, "bit <command> --help"]).AppendLine();
        // the second column header reuses the NewProjectStepWhatItDoes key rather than a key of
        // its own.
        md.Append("| ").Append(l["CliCommandColumn"]).Append(" | ")
            .Append(l["NewProjectStepWhatItDoes"]).AppendLine(" |");
        // the separator row must have the same two columns as the header for the table to render.
        md.AppendLine("|---|---|");
        foreach (var c in Commands(l))
        {
            md.Append("| `").Append(c.Command).Append("` | ").Append(c.Text).AppendLine(" |");
        }
        md.AppendLine();
        md.Append('[').Append(l["CliGuideLink"]).Append("](")
            .Append(GuideUrl).AppendLine(")").AppendLine();

        md.Append("## ").AppendLine(l["CliInstallTitle"]).AppendLine();
        md.AppendLine(l["CliInstallIntro"]).AppendLine();
        foreach (var i in Installs(l))
        {
            md.Append("### ").AppendLine(i.Title).AppendLine();
            md.AppendLine(i.Text).AppendLine();
            // each install line goes in its own fenced block so it can be copied on its own.
            md.AppendLine("```").AppendLine(i.Line).AppendLine("```").AppendLine();
        }
        md.Append("- [").Append(l["CliPackageLink"]).Append("](")
            .Append(PackageUrl).AppendLine(")");
        md.Append("- [").Append(l["CliSourceLink"]).Append("](")
            .Append(SourceUrl).AppendLine(")");
        md.AppendLine();

        md.Append("## ").AppendLine(l["CliCheckTitle"]).AppendLine();
        // called without fragments, since only Title and Text are read here.
        foreach (var t in Check(l))
        {
            md.Append("- **").Append(t.Title).Append("**: ").AppendLine(t.Text);
        }
        md.AppendLine();
        md.AppendLine("```").AppendLine(AttestationLine)
            .AppendLine(TelemetryOffLine)
            .AppendLine("```").AppendLine();
        // the license name becomes the link text pointing at the license file.
        md.Append('[').Append(License).Append("](").Append(LicenseUrl).AppendLine(")")
            .AppendLine();

        md.Append("## ").AppendLine(l["CompareQuestionsTitle"]).AppendLine();
        foreach (var t in Questions(l))
        {
            md.Append("### ").AppendLine(t.Question).AppendLine();
            md.AppendLine(t.Answer).AppendLine();
        }

        md.Append("## ").AppendLine(l["AppHomeFinalTitle"]).AppendLine();
        md.AppendLine(l["AppHomeFinalText"]).AppendLine();
        md.Append('[').Append(l["AppHomeGetStarted"]).Append("](")
            .Append(getStartedUrl).AppendLine(")");

        // AppendLine writes Environment.NewLine, which is \r\n on Windows, so this step gives the
        // same \n-only text on every OS, and it also converts any line breaks inside the localized
        // strings.
        return md.ToString().ReplaceLineEndings("\n");
    }
}
