/*
 * Renders the new-project question about where error reports go, as a three-option choice group
 * inside a NewProjectQuestion frame. The selected value is read from Answers.Errors on each
 * render, and a change is passed to Store.SendErrorsTo rather than written back here. The render
 * tree is built by hand: the Options fragment declares the choices, and ItemLabelTemplate turns
 * each one into a NewProjectChoiceLabel with an icon and a description.
 */
#pragma warning disable MA0048 // File name must match type name

using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public partial class NewProjectErrorsQuestion : NewProjectPartBase
{
    #region Parameters
	/// <summary>
	/// Defaults to "h2" and is forwarded unchanged to NewProjectQuestion, so a parent can set the
	/// heading level without changing this component.
	/// </summary>
	[Parameter]
    public string HeadingElement { get; set; } = "h2";
	#endregion

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, unique across the whole method including the nested
        // fragments (0 to 37), because the renderer diffs frames by them. Computing them at
        // runtime or reusing one would break that diffing.
        builder.OpenComponent<NewProjectQuestion>(0);
        builder.AddComponentParameter(1, "Title", (string)Localizer["NewProjectErrorsTitle"]);
        builder.AddComponentParameter(2, "Lead", (string)Localizer["NewProjectErrorsLead"]);
        builder.AddComponentParameter(3, "Topic", "errors");
        builder.AddComponentParameter(4, "HeadingElement", HeadingElement);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(childBuilder =>
        {
            // The option type and the value type must both use NewProjectErrors, or Value and
            // OnChange will not match the option values.
            childBuilder.OpenComponent<BitChoiceGroup<BitChoiceGroupOption<NewProjectErrors>, NewProjectErrors>>(6);
            childBuilder.AddComponentParameter(7, "AriaLabel", (string)Localizer["NewProjectErrorsTitle"]);
            childBuilder.AddComponentParameter(8, "Variant", (BitVariant?)BitVariant.Outline);
            childBuilder.AddComponentParameter(9, "FullWidth", true);
            // Only the current answer is shown here; the choice group does not update Answers
            // itself.
            childBuilder.AddComponentParameter(10, "Value", Answers.Errors);
            // The selection goes to the store, with this component as the callback receiver.
            childBuilder.AddComponentParameter(11, "OnChange", EventCallback.Factory.Create<NewProjectErrors>(this, errors =>
            {
                Store.SendErrorsTo(errors);
            }));
            childBuilder.AddAttribute(12, "ItemLabelTemplate", (RenderFragment<BitChoiceGroupOption<NewProjectErrors>>)(option => labelBuilder =>
            {
                // OwnServer is the only label with the recommended badge, and default covers
                // AppInsights and any other value. A new enum member added to Options would show
                // the Azure icon unless it gets its own case.
                switch (option.Value)
                {
                    case NewProjectErrors.OwnServer:
                        labelBuilder.OpenComponent<NewProjectChoiceLabel>(13);
                        labelBuilder.AddComponentParameter(14, "IconName", "Server");
                        labelBuilder.AddComponentParameter(15, "Text", option.Text);
                        labelBuilder.AddComponentParameter(16, "Badge", (string)Localizer["NewProjectRecommended"]);
                        labelBuilder.AddComponentParameter(17, "Description", (string)Localizer["NewProjectErrorsOwnServerText"]);
                        labelBuilder.CloseComponent();
                        break;
                    case NewProjectErrors.Sentry:
                        labelBuilder.OpenComponent<NewProjectChoiceLabel>(18);
                        labelBuilder.AddComponentParameter(19, "IconName", "Bug");
                        labelBuilder.AddComponentParameter(20, "Text", option.Text);
                        labelBuilder.AddComponentParameter(21, "Description", (string)Localizer["NewProjectErrorsSentryText"]);
                        labelBuilder.CloseComponent();
                        break;
                    default:
                        labelBuilder.OpenComponent<NewProjectChoiceLabel>(22);
                        labelBuilder.AddComponentParameter(23, "IconName", "AzureIcon");
                        labelBuilder.AddComponentParameter(24, "Text", option.Text);
                        labelBuilder.AddComponentParameter(25, "Description", (string)Localizer["NewProjectErrorsAppInsightsText"]);
                        labelBuilder.CloseComponent();
                        break;
                }
            }));
            // Options are displayed in this order. OwnServer's text is localized, while the Sentry
            // and Azure texts are fixed strings.
            childBuilder.AddAttribute(26, "Options", (RenderFragment)(optionsBuilder =>
            {
                optionsBuilder.OpenComponent<BitChoiceGroupOption<NewProjectErrors>>(27);
                optionsBuilder.AddComponentParameter(28, "Value", NewProjectErrors.OwnServer);
                optionsBuilder.AddComponentParameter(29, "Text", (string)Localizer["NewProjectErrorsOwnServer"]);
                optionsBuilder.CloseComponent();
                // Whitespace between the options mirrors markup spacing and does not affect which
                // values can be selected.
                optionsBuilder.AddMarkupContent(30, "\n            ");
                optionsBuilder.OpenComponent<BitChoiceGroupOption<NewProjectErrors>>(31);
                optionsBuilder.AddComponentParameter(32, "Value", NewProjectErrors.Sentry);
                optionsBuilder.AddComponentParameter(33, "Text", "Sentry");
                optionsBuilder.CloseComponent();
                optionsBuilder.AddMarkupContent(34, "\n            ");
                optionsBuilder.OpenComponent<BitChoiceGroupOption<NewProjectErrors>>(35);
                optionsBuilder.AddComponentParameter(36, "Value", NewProjectErrors.AppInsights);
                optionsBuilder.AddComponentParameter(37, "Text", "Azure Application Insights");
                optionsBuilder.CloseComponent();
            }));
            childBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
