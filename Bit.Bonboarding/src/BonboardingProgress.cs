/*
 * Renders the progress region selected by Model.Options.Progress as visible text, a row of dots
 * with screen-reader text, or an ARIA progressbar with a filled inner bar. No case matches None,
 * so that style renders nothing. Positions are 1-based: the dots loop runs from 1 to Count and
 * aria-valuemin is 1.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;
using System;

namespace Bit.Bonboarding;

/// <summary>
/// Renders the step progress as text, dots or a bar, following <see cref="BonboardingProgressStyle"/>.
/// </summary>
public class BonboardingProgress : ComponentBase
{
    [Parameter, EditorRequired] public required BonboardingStepRenderContext Model { get; set; }

    /// <summary>
    /// Set from the session Id on every parameter update. It links the dot group through
    /// aria-describedby to the visually hidden text below it.
    /// </summary>
    private string _progressTextId = string.Empty;

    protected override void OnParametersSet()
    {
        _progressTextId = "bit-bonboarding-progress-" + Model.Session.Id;
    }

    private string StateFor(int position)
    {
        if (position == Model.Position)
        {
            return "current";
        }
        return position < Model.Position ? "done" : "todo";
    }

    private string FillStyle
    {
        get
        {
            // Position 3 of 5 gives (3-1)/4 = 0.5, so the width is 50%. Position 1 gives 0%. A
            // Count of 0 or 1 fills the bar. The clamp keeps the width between 0 and 100 when
            // Position falls outside the range.
            double ratio = Model.Count <= 1 ? 1 : (Model.Position - 1) / (double) (Model.Count - 1);
            return "width:" + BonboardingCss.Number(Math.Clamp(ratio, 0, 1) * 100) + "%";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        switch (Model.Options.Progress)
        {
            case BonboardingProgressStyle.Text:
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", "bit-bonboarding-progress-text");
                // The visible text is hidden from assistive technology in this style.
                builder.AddAttribute(2, "aria-hidden", "true");
                builder.AddContent(3, Model.ProgressText);
                builder.CloseElement();
                break;

            case BonboardingProgressStyle.Dots:
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "bit-bonboarding-progress-dots");
                builder.AddAttribute(6, "role", "group");
                builder.AddAttribute(7, "aria-label", Model.Labels.ProgressLabel);
                builder.AddAttribute(8, "aria-describedby", _progressTextId);
                // One span is rendered per step position. A Count of 0 leaves the group empty.
                for (var position = 1; position <= Model.Count; position++)
                {
                    builder.OpenElement(9, "span");
                    builder.AddAttribute(10, "class", "bit-bonboarding-dot");
                    builder.AddAttribute(11, "data-bonboarding-state", StateFor(position));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "bit-bonboarding-sr-only");
                builder.AddAttribute(15, "id", _progressTextId);
                builder.AddContent(16, Model.ProgressText);
                builder.CloseElement();
                break;

            case BonboardingProgressStyle.Bar:
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "bit-bonboarding-progress-bar");
                builder.AddAttribute(19, "role", "progressbar");
                // The ARIA range uses the same 1-based positions as the dots, with Count as the
                // maximum.
                builder.AddAttribute(20, "aria-valuemin", "1");
                builder.AddAttribute(21, "aria-valuemax", Model.Count);
                builder.AddAttribute(22, "aria-valuenow", Model.Position);
                builder.AddAttribute(23, "aria-valuetext", Model.ProgressText);
                builder.AddAttribute(24, "aria-label", Model.Labels.ProgressLabel);
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "bit-bonboarding-progress-bar-fill");
                builder.AddAttribute(27, "style", FillStyle);
                builder.CloseElement();
                builder.CloseElement();
                break;
        }
    }
}
