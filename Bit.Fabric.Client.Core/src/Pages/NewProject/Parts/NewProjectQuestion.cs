using System;
using Bit.BlazorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

/// <summary>
/// One question of the wizard: a large title with a quiet "Help me choose" button that opens the
/// guide for the question's topic, an optional lead line, and the content.
/// </summary>
public partial class NewProjectQuestion : NewProjectPartBase
{
    // Scope attribute of the component's isolated stylesheet.
    private const string Scope = "b-elx9g5najr";

    /// <summary>The question's title.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = default!;

    /// <summary>An optional lead line shown under the title.</summary>
    [Parameter] public string? Lead { get; set; }

    /// <summary>
    /// The topic id whose guide the "Help me choose" button opens. Null when the question has no
    /// topic and hides the button.
    /// </summary>
    [Parameter] public string? Topic { get; set; }

    /// <inheritdoc cref="BitText.Element" />
    [Parameter] public string HeadingElement { get; set; } = "h2";

    /// <summary>The question's content.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The id is unique per instance, so aria-labelledby still points at the right heading when
    /// several questions render on one page. The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private readonly string headingId = $"np-q-{Guid.NewGuid():N}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "np-question");
        // This names the section by its visible title for assistive technology. It needs the same
        // id that the heading gets below.
        builder.AddAttribute(2, "aria-labelledby", headingId);
        builder.AddAttribute(3, Scope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "np-question-head");
        builder.AddAttribute(6, Scope);

        builder.OpenComponent<BitText>(7);
        builder.AddComponentParameter(8, "Typography", BitTypography.H6);
        builder.AddComponentParameter(9, "Element", HeadingElement);
        builder.AddComponentParameter(10, "Id", headingId);
        builder.AddComponentParameter(11, "Class", "np-question-title");
        // The title is passed as a ChildContent fragment. Sequence 13 belongs to the inner
        // builder, not to this one.
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(title => title.AddContent(13, Title)));
        builder.CloseComponent();

        // Only null hides the button. An empty topic string still shows it.
        if (Topic != null)
        {
            builder.OpenComponent<BitButton>(14);
            builder.AddComponentParameter(15, "Variant", BitVariant.Text);
            builder.AddComponentParameter(16, "Size", BitSize.Small);
            builder.AddComponentParameter(17, "IconName", "Unknown");
            builder.AddComponentParameter(18, "Class", "np-question-help");
            // Title is inserted as a format argument, so screen readers hear which question the
            // help is for.
            builder.AddComponentParameter(19, "AriaLabel", (string)Localizer["NewProjectHelpMeChooseFor", Title]);
            // The lambda reads Topic when clicked, which is the value from the latest render.
            builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<bool>(this, () => OpenHelp(Topic)));
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(help => help.AddContent(22, (string)Localizer["NewProjectHelpMeChoose"])));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Only null skips the lead. An empty string still renders an empty text element.
        if (Lead != null)
        {
            builder.OpenComponent<BitText>(23);
            builder.AddComponentParameter(24, "Typography", BitTypography.Body2);
            builder.AddComponentParameter(25, "Foreground", BitColorKind.Secondary);
            builder.AddComponentParameter(26, "Class", "np-question-lead");
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(lead => lead.AddContent(28, Lead)));
            builder.CloseComponent();
        }

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "np-question-body");
        builder.AddAttribute(31, Scope);
        // ChildContent may be null, in which case the body div renders empty.
        builder.AddContent(32, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }
}
