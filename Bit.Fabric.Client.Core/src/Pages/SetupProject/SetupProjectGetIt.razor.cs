/*
 * Renders the setup section: a heading, then the install steps or a waiting note, then a privacy
 * note shown in every case. Setup.HasLine decides which middle part appears, and it is true when
 * the project is on this computer or the repository address passes the shape check. With a line,
 * NewProjectLineSteps receives the setup arguments, a display name, the plan steps and a
 * look-around fragment, all built from the same Setup answers.
 */
using System.Collections.Generic;
using System.Linq;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Pages.NewProject;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.SetupProject;

// The screen with the line that sets the project up on this computer, or a note to wait for the address until there is one.
public class SetupProjectGetIt : NewProjectPartBase
{
    [Parameter, EditorRequired]
    public SetupProjectAnswers Setup { get; set; } = default!;

    /// <summary>
    /// An iterator, so the steps are produced only when the receiver enumerates them, and they read
    /// Setup at that moment; each enumeration walks them again.
    /// </summary>
    private IEnumerable<string> PlanSteps
    {
        get
        {
            yield return Localizer["NewProjectPlanSdk"];
            if (!Setup.IsOnThisComputer)
            {
                // The null-forgiving operator holds because this list is handed on only when
                // HasLine is true, and with IsOnThisComputer false that needs a valid address, for
                // which RepositoryName is set.
                yield return Localizer["SetupProjectPlanClone", Setup.RepositoryName!];
            }
            yield return Localizer["NewProjectPlanTools"];
            yield return Localizer["SetupProjectPlanContainers"];
            yield return Localizer["SetupProjectPlanBuild"];
            yield return Localizer["NewProjectPlanStart"];
            // The devices step is added only when the device list is not empty.
            if (Setup.Devices.Count > 0)
            {
                yield return Localizer["NewProjectPlanDevices", ListOf(Setup.Devices.Select(DeviceName))];
            }
            yield return Localizer["SetupProjectPlanVsCode"];
            yield return Localizer["NewProjectPlanFailure"];
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sp-getit");
        builder.AddAttribute(2, "aria-labelledby", "sp-get-title");

        builder.OpenComponent<BitText>(3);
        builder.AddComponentParameter(4, "Typography", (BitTypography?)BitTypography.H5);
        builder.AddComponentParameter(5, "Element", "h2");
        builder.AddComponentParameter(6, "Id", "sp-get-title");
        builder.AddComponentParameter(7, "Class", "sp-getit-title");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(9, (string)Localizer["SetupProjectGetItTitle"]);
        }));
        builder.CloseComponent();

        if (Setup.HasLine)
        {
            builder.OpenComponent<NewProjectLineSteps>(10);
            builder.AddComponentParameter(11, "Arguments", Setup.BitSetupArguments);
            // RepositoryName is null when the project is on this computer and no valid address was
            // given, so the localized generic app name is shown instead; for an address ending in
            // /shop.git the name is shop.
            builder.AddComponentParameter(12, "Name", Setup.RepositoryName ?? (string)Localizer["AppHomeYourApp"]);
            builder.AddComponentParameter(13, "PlanSteps", PlanSteps);
            builder.AddComponentParameter(14, "LookAround", (RenderFragment)(lookAround =>
            {
                lookAround.AddContent(15, (string)Localizer["SetupProjectLookAroundText"]);
                // The background-tools sentence follows the look-around text after a single space,
                // and only when devices were chosen.
                if (Setup.Devices.Count > 0)
                {
                    lookAround.AddContent(16, " ");
                    lookAround.AddContent(17, (string)Localizer["NewProjectToolsInBackground", ListOf(Setup.Devices.Select(DeviceName))]);
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "sp-waiting");
            builder.OpenComponent<BitIcon>(20);
            builder.AddComponentParameter(21, "IconName", "Info");
            builder.AddComponentParameter(22, "Color", (BitColor?)BitColor.Info);
            builder.AddComponentParameter(23, "Class", "sp-waiting-icon");
            builder.CloseComponent();
            builder.AddMarkupContent(24, " ");
            builder.OpenElement(25, "span");
            builder.AddContent(26, (string)Localizer["SetupProjectWaitingForAddress"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The privacy note sits outside the branch, so it shows whether or not a line is
        // available.
        builder.OpenElement(27, "p");
        builder.AddAttribute(28, "class", "sp-privacy");
        builder.OpenComponent<BitIcon>(29);
        builder.AddComponentParameter(30, "IconName", "Lock");
        builder.AddComponentParameter(31, "Class", "sp-privacy-icon");
        builder.CloseComponent();
        builder.AddMarkupContent(32, " ");
        builder.OpenElement(33, "span");
        builder.AddContent(34, (string)Localizer["SetupProjectPrivacy"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
