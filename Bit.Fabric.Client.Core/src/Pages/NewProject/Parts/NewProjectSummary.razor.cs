using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

/// <summary>
/// Summary of what the project will contain, plus download, time and disk estimates.
/// </summary>
public partial class NewProjectSummary : NewProjectPartBase
{
    /// <summary>
    /// When false, the features checklist is not rendered; the estimates are always shown.
    /// </summary>
    [Parameter] public bool ShowsList { get; set; } = true;
}
