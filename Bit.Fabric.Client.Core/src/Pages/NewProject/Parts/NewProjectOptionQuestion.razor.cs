/*
 * Code-behind for one template option question, taking the option, a heading tag and an optional
 * badge as parameters.
 */
using Microsoft.AspNetCore.Components;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public partial class NewProjectOptionQuestion
{
    [Parameter]
    [EditorRequired]
    public NewProjectTemplateOption Option { get; set; } = null!;

    [Parameter]
    public string HeadingElement { get; set; } = "h3";

    /// <summary>
    /// Null when no default badge is passed.
    /// </summary>
    [Parameter]
    public string? DefaultBadge { get; set; }

    /// <summary>
    /// Titles are resolved through NewProjectOptionTexts using this component's Localizer.
    /// </summary>
    private string Title(string name) => NewProjectOptionTexts.Title(Localizer, name);
}
