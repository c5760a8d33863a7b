/*
 * Renders the new-project question about optional features as two inline toggles, for the
 * assistant and for push. Each toggle shows its flag from Answers and sends changes to its own
 * Store method. The toggles are wrapped in a single styled div inside a NewProjectQuestion frame.
 */
#pragma warning disable MA0048 // File name must match type name

using Bit.BlazorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public partial class NewProjectFeaturesQuestion : NewProjectPartBase
{
    #region Parameters
	/// <summary>
	/// Defaults to "h2" and is passed straight through to NewProjectQuestion.
	/// </summary>
	[Parameter]
    public string HeadingElement { get; set; } = "h2";
	#endregion

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, unique across this method (0 to 22), so the
        // renderer can diff frames reliably.
        builder.OpenComponent<NewProjectQuestion>(0);
        builder.AddComponentParameter(1, "Title", (string)Localizer["NewProjectFeaturesTitle"]);
        builder.AddComponentParameter(2, "Lead", (string)Localizer["NewProjectFeaturesLead"]);
        builder.AddComponentParameter(3, "Topic", "features");
        builder.AddComponentParameter(4, "HeadingElement", HeadingElement);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(childBuilder =>
        {
            // The np-switches class groups both toggles in one container.
            childBuilder.OpenElement(6, "div");
            childBuilder.AddAttribute(7, "class", "np-switches");
            childBuilder.OpenComponent<BitToggle>(8);
            childBuilder.AddComponentParameter(9, "Inline", true);
            childBuilder.AddComponentParameter(10, "FullWidth", true);
            childBuilder.AddComponentParameter(11, "Label", (string)Localizer["NewProjectAssistant"]);
            childBuilder.AddComponentParameter(12, "Description", (string)Localizer["NewProjectAssistantText"]);
            // The toggle reflects Answers.HasAssistant as it is at render time.
            childBuilder.AddComponentParameter(13, "Value", Answers.HasAssistant);
            // The new state goes to Store.SwitchAssistant instead of being set on Answers here.
            childBuilder.AddComponentParameter(14, "OnChange", EventCallback.Factory.Create<bool>(this, isOn =>
            {
                Store.SwitchAssistant(isOn);
            }));
            childBuilder.CloseComponent();
            childBuilder.AddMarkupContent(15, "\n        ");
            childBuilder.OpenComponent<BitToggle>(16);
            childBuilder.AddComponentParameter(17, "Inline", true);
            childBuilder.AddComponentParameter(18, "FullWidth", true);
            childBuilder.AddComponentParameter(19, "Label", (string)Localizer["NewProjectPush"]);
            childBuilder.AddComponentParameter(20, "Description", (string)Localizer["NewProjectPushText"]);
            // The push toggle follows the same pattern, showing Answers.HasPush and reporting
            // changes to Store.SwitchPush.
            childBuilder.AddComponentParameter(21, "Value", Answers.HasPush);
            childBuilder.AddComponentParameter(22, "OnChange", EventCallback.Factory.Create<bool>(this, isOn =>
            {
                Store.SwitchPush(isOn);
            }));
            childBuilder.CloseComponent();
            childBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }
}
