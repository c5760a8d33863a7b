/*
 * Code-behind for the project-name question, whose one action renames the project to
 * Answers.SuggestedName through Store.Rename.
 */
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public partial class NewProjectNameQuestion
{
    [Parameter]
    public string HeadingElement { get; set; } = "h2";

    private void UseSuggestedName()
    {
        Store.Rename(Answers.SuggestedName);
    }
}
