/*
 * Filters the static super-technical option list by kind for display and maps switch state to and
 * from stored string values. Choices are split around the first non-choice option so markup can
 * place them before and after the switches.
 */
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public partial class NewProjectSuperTechnicalQuestion : NewProjectPartBase
{
    [Parameter] public string HeadingElement { get; set; } = "h3";

    private static IEnumerable<NewProjectTemplateOption> Options(NewProjectOptionKind kind) =>
        NewProjectTemplateOption.SuperTechnical.Where(option => option.Kind == kind);

    private static IEnumerable<NewProjectTemplateOption> ChoicesBeforeSwitches =>
        NewProjectTemplateOption.SuperTechnical.TakeWhile(option => option.Kind == NewProjectOptionKind.Choice);

    /// <summary>
    /// Skips the leading choices, then keeps only later choices; for kinds Choice, Choice, Switch,
    /// Choice this yields just the last.
    /// </summary>
    private static IEnumerable<NewProjectTemplateOption> ChoicesAfterSwitches =>
        NewProjectTemplateOption.SuperTechnical.SkipWhile(option => option.Kind == NewProjectOptionKind.Choice)
            .Where(option => option.Kind == NewProjectOptionKind.Choice);

    /// <summary>
    /// Only the exact string "true" counts as on; null or anything else reads as off.
    /// </summary>
    private static bool IsOn(NewProjectAnswers answers, string name) => answers.Option(name) == "true";

    /// <summary>
    /// Writes the same "true" string that IsOn checks for.
    /// </summary>
    private void Switch(string name, bool isOn)
        => Store.SetTemplateOption(name, isOn ? "true" : "false");

    private string Title(string name) => NewProjectOptionTexts.Title(Localizer, name);

    private string Lead(string name) => NewProjectOptionTexts.Lead(Localizer, name);
}
