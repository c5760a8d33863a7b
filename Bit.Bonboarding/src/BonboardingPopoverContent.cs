/*
 * Renders the tour card from a BonboardingStepRenderContext in up to four regions: header, body,
 * validation message and footer. Each of the step's Header, Body and Footer templates replaces the
 * generated markup for its region, and the generated buttons send their clicks back to the model's
 * CloseAsync, SkipAsync, PreviousAsync, InvokeAsync and NextAsync. ShouldRender and OnAfterRender
 * work as a pair: the model that was last rendered is stored after each render, and an unchanged
 * model skips rendering unless some action computes its own disabled state. The generated footer
 * nests a BonboardingProgress that receives the same model.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Linq;

namespace Bit.Bonboarding;

/// <summary>
/// The card of walkthrough content: header (title + close), body and footer (progress + actions).
/// It uses the consumer's step templates when provided, otherwise generated defaults.
/// </summary>
public class BonboardingPopoverContent : ComponentBase
{
    /// <summary>
    /// The model from the last completed render, stored in OnAfterRender and compared with Model in
    /// ShouldRender. It is null before the first render, so the first check sees a difference.
    /// </summary>
    private BonboardingStepRenderContext? _rendered;

    [Parameter, EditorRequired] public required BonboardingStepRenderContext Model { get; set; }
    /// <summary>
    /// Placed as the id of the generated title h2. When the value is null, Blazor leaves the
    /// attribute out.
    /// </summary>
    [Parameter] public string? TitleId { get; set; }
    /// <summary>
    /// Placed as the id of the generated description paragraph. It is not applied when a Body
    /// template is used.
    /// </summary>
    [Parameter] public string? DescriptionId { get; set; }

    private BonboardingEffectiveStepOptions Options => Model.Options;
    private bool ShowClose => Options.ShowClose;

    /// <summary>
    /// True when any built-in button is switched on, a progress style is set, or at least one
    /// action exists. Skip is hidden on the last step and Previous on the first, so the footer can
    /// still render with only its progress element and an empty actions row.
    /// </summary>
    private bool HasFooter =>
        Options.ShowNext ||
        Options.ShowSkip ||
        Options.ShowPrevious ||
        Options.Progress != BonboardingProgressStyle.None ||
        (Model.Step.Actions is { Count: > 0 });

    // The first action that declares a focus target; otherwise the next button receives focus.
    private bool HasCustomAutoFocus => Model.Step.Actions is not null && Model.Step.Actions.Any(action => action.AutoFocus);

    /// <summary>
    /// Builds a new step context on each call and asks the action's predicate. An action without a
    /// predicate counts as enabled. The method runs once per action on every render.
    /// </summary>
    private bool IsDisabled(BonboardingStepAction action)
    {
        return action.IsDisabled?.Invoke(new BonboardingStepContext(Model.Session, Model.Step, Model.Index, ServiceProvider)) ?? false;
    }

    /// <summary>
    /// Handed to every BonboardingStepContext that is built for the IsDisabled predicates.
    /// </summary>
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;

    // Render when the model changes; with an unchanged model, render only when some action
    // computes its disabled state, since that result may have changed.
    protected override bool ShouldRender()
    {
        if (_rendered != Model)
        {
            return true;
        }
        // Any action with an IsDisabled predicate makes every render request go through, because
        // the predicate's result can't be cached. One such action is enough to force a render each
        // time the parent renders.
        return Model.Step.Actions is { } actions && actions.Any(action => action.IsDisabled is not null);
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // This runs only after a render that actually happened. A skipped render therefore leaves
        // the previous model in place for the next comparison.
        _rendered = Model;
    }

    /// <summary>
    /// Secondary and any value without its own case both map to the secondary class.
    /// </summary>
    private static string StyleClass(BonboardingStepActionStyle style)
    {
        return style switch
        {
            BonboardingStepActionStyle.Primary => "bit-bonboarding-button-primary",
            BonboardingStepActionStyle.Ghost => "bit-bonboarding-button-ghost",
            BonboardingStepActionStyle.Danger => "bit-bonboarding-button-danger",
            _ => "bit-bonboarding-button-secondary",
        };
    }

    /// <summary>
    /// The sequence numbers are fixed per source position, and Blazor's diffing depends on that.
    /// Each branch has its own numbers, so switching between a template and the generated markup
    /// does not reuse frames from the other branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bit-bonboarding-popover-inner");

        // A Header template replaces the whole header, including the close button, so ShowClose
        // has no effect while a template is set.
        if (Model.Step.Header is not null)
        {
            builder.AddContent(2, Model.Step.Header(Model));
        }
        else if (!string.IsNullOrEmpty(Model.Title) || ShowClose)
        {
            // The generated header appears only when there is a title to show or a close button is
            // wanted.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "bit-bonboarding-header");
            if (!string.IsNullOrEmpty(Model.Title))
            {
                builder.OpenElement(5, "h2");
                builder.AddAttribute(6, "class", "bit-bonboarding-title");
                builder.AddAttribute(7, "id", TitleId);
                builder.AddContent(8, Model.Title);
                builder.CloseElement();
            }
            if (ShowClose)
            {
                builder.OpenElement(9, "button");
                builder.AddAttribute(10, "type", "button");
                builder.AddAttribute(11, "class", "bit-bonboarding-close");
                builder.AddAttribute(12, "aria-label", Model.Labels.Close);
                builder.AddAttribute(13, "data-bonboarding-action", "close");
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Model.CloseAsync));
                // The icon is decorative and hidden from assistive technology. The button's
                // accessible name comes from the aria-label set above.
                builder.AddMarkupContent(15, "<svg viewBox=\"0 0 16 16\" fill=\"none\" aria-hidden=\"true\" focusable=\"false\"><path d=\"M4 4l8 8M12 4l-8 8\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\"></path></svg>");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The Body template is wrapped in the body div, while Header and Footer templates are
        // inserted as they are.
        if (Model.Step.Body is not null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "bit-bonboarding-body");
            builder.AddContent(18, Model.Step.Body(Model));
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(Model.Description))
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "bit-bonboarding-body");
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "bit-bonboarding-description");
            builder.AddAttribute(23, "id", DescriptionId);
            builder.AddContent(24, Model.Description);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The validation message is shown with role alert, whether or not the step has a Body
        // template.
        if (!string.IsNullOrEmpty(Model.ValidationMessage))
        {
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "bit-bonboarding-validation");
            builder.AddAttribute(27, "role", "alert");
            builder.AddContent(28, Model.ValidationMessage);
            builder.CloseElement();
        }

        // A Footer template replaces the progress display and every button, including Next, Skip,
        // Previous and the actions.
        if (Model.Step.Footer is not null)
        {
            builder.AddContent(29, Model.Step.Footer(Model));
        }
        else if (HasFooter)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "bit-bonboarding-footer");

            // The progress component is always added to the generated footer. For the None style
            // it renders nothing, because its switch has no case for None.
            builder.OpenComponent<BonboardingProgress>(32);
            builder.AddComponentParameter(33, nameof(BonboardingProgress.Model), Model);
            builder.CloseComponent();

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "bit-bonboarding-footer-actions");

            // Buttons appear in this order: skip, previous, then the custom actions in list order,
            // and next last.
            if (Options.ShowSkip && !Model.IsLast)
            {
                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "type", "button");
                builder.AddAttribute(39, "class", "bit-bonboarding-button bit-bonboarding-button-ghost");
                builder.AddAttribute(40, "data-bonboarding-action", "skip");
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Model.SkipAsync));
                builder.AddContent(42, Model.SkipLabel);
                builder.CloseElement();
            }

            if (Options.ShowPrevious && !Model.IsFirst)
            {
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "type", "button");
                builder.AddAttribute(45, "class", "bit-bonboarding-button bit-bonboarding-button-secondary");
                builder.AddAttribute(46, "data-bonboarding-action", "previous");
                builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Model.PreviousAsync));
                builder.AddContent(48, Model.PreviousLabel);
                builder.CloseElement();
            }

            if (Model.Step.Actions is { Count: > 0 } actions)
            {
                foreach (var action in actions)
                {
                    // A running action gets aria-busy and aria-disabled. The real disabled
                    // attribute comes only from IsDisabled.
                    var running = Model.IsRunning(action);
                    builder.OpenElement(49, "button");
                    builder.AddAttribute(50, "type", "button");
                    builder.AddAttribute(51, "class", BonboardingCss.Classes(new[] { "bit-bonboarding-button", StyleClass(action.Style), action.CssClass }));
                    // When the action has no Id, its Label becomes the data attribute value.
                    builder.AddAttribute(52, "data-bonboarding-action", action.Id ?? action.Label);
                    builder.AddAttribute(53, "data-bonboarding-autofocus", action.AutoFocus ? "true" : null);
                    builder.AddAttribute(54, "aria-busy", running ? "true" : null);
                    builder.AddAttribute(55, "aria-disabled", running ? "true" : null);
                    // A false value leaves the disabled attribute off.
                    builder.AddAttribute(56, "disabled", IsDisabled(action));
                    // C# foreach gives each pass its own action variable, so each button's lambda
                    // invokes its own action.
                    builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.InvokeAsync(action)));
                    builder.AddContent(58, action.Label);
                    builder.CloseElement();
                }
            }

            if (Options.ShowNext)
            {
                builder.OpenElement(59, "button");
                builder.AddAttribute(60, "type", "button");
                builder.AddAttribute(61, "class", "bit-bonboarding-button bit-bonboarding-button-primary");
                builder.AddAttribute(62, "data-bonboarding-action", "next");
                // Next carries the autofocus marker only when no action has AutoFocus set. For
                // example, one action with AutoFocus true means Next has no marker.
                builder.AddAttribute(63, "data-bonboarding-autofocus", HasCustomAutoFocus ? null : "true");
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Model.NextAsync));
                builder.AddContent(65, Model.NextLabel);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
