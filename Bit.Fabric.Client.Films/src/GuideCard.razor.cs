/*
 * Renders one Bonboarding step as a small transparent BitCard by building the render tree by hand.
 * The card shows the step title, a subtitle with progress text, the description and a footer of
 * navigation buttons. Every part reads from the single Model parameter. Its Options decide which
 * parts appear, and IsFirst and IsLast hide buttons that make no sense at the ends. Each button
 * forwards its click to the matching async method on Model. Sequence numbers are fixed constants
 * and unique across the file, which Blazor's diffing needs to match frames between renders.
 */
using Bit.BlazorUI;
using Bit.Bonboarding;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Films.Components;

public class GuideCard : ComponentBase
{
    /// <summary>
    /// Must be supplied before the first render, because every render step dereferences it.
    /// </summary>
    [Parameter, EditorRequired]
    public required BonboardingStepRenderContext Model { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BitCard>(0);
        builder.AddComponentParameter(1, "Class", "guide-card");
        builder.AddComponentParameter(2, "Size", BitSize.Small);
        builder.AddComponentParameter(3, "Background", BitColorKind.Transparent);
        builder.AddComponentParameter(4, "NoShadow", true);
        builder.AddComponentParameter(5, "HeadingLevel", 2);
        builder.AddComponentParameter(6, "Title", Model.Title);
        builder.AddComponentParameter(7, "Subtitle",
            Model.Options.Progress == BonboardingProgressStyle.None ? null : Model.ProgressText);
        // The actions and footer fragments are method groups that run when BitCard renders them,
        // so they read Model at that time.
        builder.AddAttribute(8, "Actions", (RenderFragment)RenderActions);
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BitText>(18);
            content.AddComponentParameter(19, "Typography", BitTypography.Body2);
            content.AddComponentParameter(20, "Foreground", BitColorKind.Secondary);
            // AddContent inserts the description as text, so any markup in it is shown literally.
            content.AddAttribute(21, "ChildContent", (RenderFragment)(text => text.AddContent(22, Model.Description)));
            content.CloseComponent();
        }));
        builder.AddAttribute(23, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // Returning early leaves the Actions fragment empty, and the card then has no close
        // button.
        if (!Model.Options.ShowClose)
            return;

        builder.OpenComponent<BitButton>(9);
        builder.AddComponentParameter(10, "IconOnly", true);
        builder.AddComponentParameter(11, "Variant", BitVariant.Text);
        builder.AddComponentParameter(12, "Size", BitSize.Small);
        builder.AddComponentParameter(13, "IconName", "Cancel");
        builder.AddComponentParameter(14, "Title", Model.Labels.Close);
        builder.AddComponentParameter(15, "AriaLabel", Model.Labels.Close);
        // Passing this as receiver makes the click re-render this component after CloseAsync
        // completes.
        builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<bool>(this, Model.CloseAsync));
        builder.CloseComponent();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "foot");
        builder.AddAttribute(26, "b-oofvlhghpw");

        // Skip is hidden on the last step, even when ShowSkip is true.
        if (Model.Options.ShowSkip && !Model.IsLast)
        {
            builder.OpenComponent<BitButton>(27);
            builder.AddComponentParameter(28, "Variant", BitVariant.Text);
            builder.AddComponentParameter(29, "Size", BitSize.Small);
            builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<bool>(this, Model.SkipAsync));
            builder.AddComponentParameter(31, "Class", "guide-skip");
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, Model.SkipLabel)));
            builder.CloseComponent();
        }

        // The spacer sits between skip and the navigation buttons, so it is emitted even when some
        // buttons are absent.
        builder.OpenComponent<BitSpacer>(34);
        builder.CloseComponent();

        // Previous is hidden on the first step; with ShowPrevious true and three steps, it appears
        // on steps two and three.
        if (Model.Options.ShowPrevious && !Model.IsFirst)
        {
            builder.OpenComponent<BitButton>(35);
            builder.AddComponentParameter(36, "Variant", BitVariant.Outline);
            builder.AddComponentParameter(37, "Size", BitSize.Small);
            builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<bool>(this, Model.PreviousAsync));
            builder.AddComponentParameter(39, "Class", "guide-previous");
            builder.AddAttribute(40, "ChildContent", (RenderFragment)(text => text.AddContent(41, Model.PreviousLabel)));
            builder.CloseComponent();
        }

        // Next is not tied to IsLast, so it still shows on the final step, labelled with
        // NextLabel.
        if (Model.Options.ShowNext)
        {
            builder.OpenComponent<BitButton>(42);
            builder.AddComponentParameter(43, "Size", BitSize.Small);
            // Only this button carries the autofocus data attribute.
            builder.AddComponentParameter(44, "data-bonboarding-autofocus", "true");
            builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<bool>(this, Model.NextAsync));
            builder.AddComponentParameter(46, "Class", "guide-next");
            builder.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, Model.NextLabel)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
