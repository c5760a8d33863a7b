/*
 * Lets the parent choose the heading tag for the customers question, defaulting to h2.
 */
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public partial class NewProjectCustomersQuestion : NewProjectPartBase
{
    [Parameter] public string HeadingElement { get; set; } = "h2";
}
