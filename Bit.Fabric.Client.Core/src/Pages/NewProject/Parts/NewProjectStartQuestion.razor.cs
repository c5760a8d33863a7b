using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

/// <summary>
/// Question that picks the kind of project the user wants to create.
/// </summary>
public partial class NewProjectStartQuestion : NewProjectPartBase
{
    /// <summary>
    /// Heading element of the question title.
    /// </summary>
    [Parameter] public string HeadingElement { get; set; } = "h2";

    /// <summary>
    /// Unmatched values, including Blank, fall back to the contact icon, so a new start kind shows
    /// that icon until given its own case.
    /// </summary>
    private static string Icon(NewProjectStart start) => start switch
    {
        NewProjectStart.Admin => "BarChartVerticalFill",
        NewProjectStart.Store => "ShoppingCart",
        _ => "Contact",
    };

    /// <summary>
    /// Unmatched values, including Blank, get the blank-project text, matching the icon fallback in
    /// Icon.
    /// </summary>
    private string Description(NewProjectStart start) => start switch
    {
        NewProjectStart.Admin => Localizer["NewProjectStartAdminText"],
        NewProjectStart.Store => Localizer["NewProjectStartStoreText"],
        _ => Localizer["NewProjectStartBlankText"],
    };
}
