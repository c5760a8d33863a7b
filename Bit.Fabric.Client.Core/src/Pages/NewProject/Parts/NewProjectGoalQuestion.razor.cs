/*
 * Renders the goal question as a NewProjectQuestion holding a choice group with exactly two
 * options, Real and Try. The selected value is read from Answers.Goal on each render, and a change
 * is passed to Store.Aim rather than written to Answers here. The label template gives the Real
 * option a rocket icon, a recommended badge and its own description, and any other option a
 * test-beaker icon, no badge and the try description.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

/// <summary>
/// The goal (real or test).
/// </summary>
public partial class NewProjectGoalQuestion : NewProjectPartBase
{
    [Parameter] public string HeadingElement { get; set; } = "h2";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NewProjectQuestion>(0);
        builder.AddComponentParameter(1, "Title", Localizer["NewProjectGoalTitle"].Value);
        builder.AddComponentParameter(2, "Topic", "goal");
        builder.AddComponentParameter(3, "HeadingElement", HeadingElement);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenComponent<BitChoiceGroup<BitChoiceGroupOption<NewProjectGoal>, NewProjectGoal>>(5);
            // Reuses the title text as the group's accessible name.
            child.AddComponentParameter(6, "AriaLabel", Localizer["NewProjectGoalTitle"].Value);
            child.AddComponentParameter(7, "Variant", (BitVariant?)BitVariant.Outline);
            child.AddComponentParameter(8, "FullWidth", true);
            child.AddComponentParameter(9, "Value", Answers.Goal);
            // The selection shown is whatever Answers.Goal holds after Store.Aim runs and the
            // component renders again.
            child.AddComponentParameter(10, "OnChange", EventCallback.Factory.Create<NewProjectGoal>(this, (NewProjectGoal goal) => Store.Aim(goal)));
            child.AddAttribute(11, "ItemLabelTemplate", (RenderFragment<BitChoiceGroupOption<NewProjectGoal>>)(option => label =>
            {
                // Any value other than Real gets the try styling and description.
                var isReal = option.Value == NewProjectGoal.Real;
                label.OpenComponent<NewProjectChoiceLabel>(12);
                label.AddComponentParameter(13, "IconName", isReal ? "Rocket" : "TestBeaker");
                label.AddComponentParameter(14, "Text", option.Text);
                // A null badge leaves the Try option without one.
                label.AddComponentParameter(15, "Badge", isReal ? Localizer["NewProjectRecommended"].Value : null);
                label.AddComponentParameter(16, "Description", isReal ? Localizer["NewProjectGoalRealText"].Value : Localizer["NewProjectGoalTryText"].Value);
                label.CloseComponent();
            }));
            // Options appear in this order, Real first and Try second.
            child.AddAttribute(17, "Options", (RenderFragment)(options =>
            {
                options.OpenComponent<BitChoiceGroupOption<NewProjectGoal>>(18);
                options.AddComponentParameter(19, "Value", NewProjectGoal.Real);
                options.AddComponentParameter(20, "Text", Localizer["NewProjectGoalReal"].Value);
                options.CloseComponent();
                options.OpenComponent<BitChoiceGroupOption<NewProjectGoal>>(22);
                options.AddComponentParameter(23, "Value", NewProjectGoal.Try);
                options.AddComponentParameter(24, "Text", Localizer["NewProjectGoalTry"].Value);
                options.CloseComponent();
            }));
            child.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
