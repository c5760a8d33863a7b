using System.Globalization;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Shared.Resources;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;

/// <summary>
/// The pieces the /for agent pages share: the agent's name goes into the same resources on each page.
/// </summary>
public static class ForShared
{
    /// <summary>
    /// Always listed first in Skills and named by the first step, so both stay in step when this
    /// changes.
    /// </summary>
    public const string FirstSkill = "ai-dlc";

    /// <summary>
    /// The date the cited facts were last checked; bump it after checking them again.
    /// </summary>
    public static readonly DateOnly CheckedOn = new(2026, 11, 21);

    /// <summary>
    /// Shorthand for a claim with its source ids; no sources gives an empty array.
    /// </summary>
    public static CompareFact F(string text, params string[] sources) => new(text, sources);

    public static string PageTitle(IStringLocalizer<AppStrings> l, string name) => l["ForPageTitle", name];
    public static string Title(IStringLocalizer<AppStrings> l, string name) => l["ForTitle", name];
    /// <summary>
    /// The shared start takes the agent's name and the page's own sentence follows after one space.
    /// </summary>
    public static string Lead(IStringLocalizer<AppStrings> l, string name, string own) => $"{l["ForLeadStart", name]} {own}";
    public static string ReadsTitle(IStringLocalizer<AppStrings> l, string name) => l["ForReadsTitle", name];
    public static string ReadsIntro(IStringLocalizer<AppStrings> l, string name) => l["ForReadsIntro", name];

    public static AgentLine AgentsMd(IStringLocalizer<AppStrings> l, params string[] sources)
        => new(AgentLineKind.Instructions, "AGENTS.md", l["ForLineAgentsMd"], sources);

    public static AgentLine SkillsLine(IStringLocalizer<AppStrings> l, string folder, params string[] sources)
        => new(AgentLineKind.Skills, folder, l["ForLineSkills"], sources);

    public static AgentLine ToolsLine(IStringLocalizer<AppStrings> l, string file, params string[] sources)
        => new(AgentLineKind.Tools, file, l["ForLineTools"], sources);

    /// <summary>The call itself, with the skill's name put in. <paramref name="format"/> is the resource.</summary>
    public static string Call(string format, string skill) => string.Format(CultureInfo.InvariantCulture, format, skill);

    /// <summary>
    /// The first step. When <paramref name="callFormat"/> is null no command is quoted and the
    /// step's text names the skill instead.
    /// </summary>
    public static AgentStep Ask(IStringLocalizer<AppStrings> l, string? callFormat)
        => callFormat is null
            ? new(l["ForStepAskTitle"], l["ForStepAskPlainText", FirstSkill])
            : new(l["ForStepAskTitle"], l["ForStepAskText", Call(callFormat, FirstSkill)], [], Call(callFormat, FirstSkill));

    /// <summary>
    /// The steps after the first, the same on every page; a new array is built on each call.
    /// </summary>
    public static AgentStep[] FirstSteps(IStringLocalizer<AppStrings> l) =>
    [
        new(l["ForStepQuestionsTitle"], l["ForStepQuestionsText"]),
        new(l["ForStepLineTitle"], l["ForStepLineText"]),
    ];

    /// <summary>
    /// The skills, with ai-dlc itself first: name, icon, title and text.
    /// </summary>
    public static (string Name, string Icon, string Title, string Text)[] Skills(IStringLocalizer<AppStrings> l) =>
    [
        (FirstSkill, "People", l["ForSkillAiDlcTitle"], l["ForSkillAiDlcText"]),
        ("workbench", "Design", l["ForSkillWorkbenchTitle"], l["ForSkillWorkbenchText"]),
        ("deploy", "Deploy", l["ForSkillDeployTitle"], l["ForSkillDeployText"]),
        ("port", "Download", l["ForSkillPortTitle"], l["ForSkillPortText"]),
        ("troubleshoot", "Bug", l["ForSkillTroubleshootTitle"], l["ForSkillTroubleshootText"]),
        ("rebrand", "Color", l["ForSkillRebrandTitle"], l["ForSkillRebrandText"]),
    ];

    /// <summary>The /for switch question and answer.</summary>
    public static CompareQuestion Switch(IStringLocalizer<AppStrings> l) =>
        new(l["ForQuestionSwitch"], l["ForAnswerSwitch"]);

    /// <summary>The /for sees question and answer.</summary>
    public static CompareQuestion Sees(IStringLocalizer<AppStrings> l) =>
        new(l["ForQuestionSees"], l["ForAnswerSees"]);
}
