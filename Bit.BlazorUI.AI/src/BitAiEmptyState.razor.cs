using System.Diagnostics.CodeAnalysis;

namespace Bit.BlazorUI;

/// <summary>
/// The chat's empty-state presenter: the <c>AutoEnhanceOn</c> icon and the localized Title and
/// Description strings over <see cref="BitEmptyState"/>, plus the starter
/// <see cref="Suggestions"/>. Clicking a suggestion raises <see cref="OnSuggestion"/>.
/// </summary>
public partial class BitAiEmptyState : BitAiComponentBase
{
    /// <summary>
    /// Mapped per parameter set from this component's Classes and Styles onto the inner
    /// BitEmptyState's slot names.
    /// </summary>
    private BitEmptyStateClassStyles? _emptyStateClasses;
    private BitEmptyStateClassStyles? _emptyStateStyles;

    /// <summary>Parameters inherited from the parent component (CascadingParameter).</summary>
    [CascadingParameter(Name = "BitParams.BitAiEmptyState")] public BitAiEmptyStateParams? CascadingParameters { get; set; }

    /// <summary>
    /// Marks Classes as a property whose change resets the class builder, so Classes.Root is
    /// re-registered.
    /// </summary>
    [ResetClassBuilder]

    /// <summary>
    /// Custom CSS classes for different parts of the component.
    /// </summary>
    [Parameter] public BitAiEmptyStateClassStyles? Classes { get; set; }

    /// <summary>The description text. Defaults to the localized empty-state description.</summary>
    [Parameter] public string? Description { get; set; }

    /// <summary>Custom description content that overrides <see cref="Description"/>.</summary>
    [Parameter] public RenderFragment? DescriptionTemplate { get; set; }

    /// <summary>The heading level the title is rendered with by <see cref="BitEmptyState"/>.</summary>
    [Parameter] public int? HeadingLevel { get; set; }

    /// <summary>The icon displayed above the title. Defaults to <c>AutoEnhanceOn</c>.</summary>
    [Parameter] public BitIconInfo? Icon { get; set; }

    /// <summary>The name of the icon displayed above the title. Ignored when <see cref="Icon"/> is set.</summary>
    [Parameter] public string? IconName { get; set; }

    /// <summary>Custom icon content that overrides <see cref="Icon"/> and <see cref="IconName"/>.</summary>
    [Parameter] public RenderFragment? IconTemplate { get; set; }

    /// <summary>
    /// Fires with the chosen suggestion's exact text when a suggestion button is clicked,
    /// unless the component is disabled.
    /// </summary>
    [Parameter] public EventCallback<string> OnSuggestion { get; set; }

    /// <summary>
    /// Marks Styles as a property whose change resets the style builder, so Styles.Root is
    /// re-registered.
    /// </summary>
    [ResetStyleBuilder]

    /// <summary>
    /// Custom CSS styles for different parts of the component.
    /// </summary>
    [Parameter] public BitAiEmptyStateClassStyles? Styles { get; set; }

    /// <summary>
    /// The starter prompts, rendered through <see cref="BitButton"/> — style them
    /// via <see cref="BitAiEmptyStateClassStyles.Suggestion"/>. Clicking one raises
    /// <see cref="OnSuggestion"/>.
    /// </summary>
    [Parameter] public IReadOnlyList<string>? Suggestions { get; set; }

    /// <summary>The heading text. Defaults to the localized empty-state title.</summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>Custom title content that overrides <see cref="Title"/>.</summary>
    [Parameter] public RenderFragment? TitleTemplate { get; set; }

    protected override string RootElementClass => "bit-aiems";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    protected override void OnParametersSet()
    {
        // Runs before the class and style maps are built, so cascaded Classes, Styles and Icon
        // values affect them.
        CascadingParameters?.UpdateParameters(this);

        _emptyStateClasses = new()
        {
            Icon = _IsDefaultIcon ? $"bit-icon-ai bit-icon-ai--AutoEnhanceOn {Classes?.Icon}" : Classes?.Icon,
            Title = Classes?.Title,
            Description = Classes?.Description,
            Content = Classes?.Suggestions,
        };

        _emptyStateStyles = new()
        {
            Icon = Styles?.Icon,
            Title = Styles?.Title,
            Description = Styles?.Description,
            Content = Styles?.Suggestions,
        };

        base.OnParametersSet();
    }

    /// <summary>
    /// Default only when neither a non-empty Icon nor an IconName is given; an empty Icon with no
    /// name still counts as default.
    /// </summary>
    private bool _IsDefaultIcon => (Icon is null || Icon.IsEmpty) && IconName is null;

    private BitIconInfo? _Icon
    {
        get
        {
            if (_IsDefaultIcon)
            {
                // Null here lets BitEmptyState fall back to _IconName instead of an empty icon.
                return null;
            }

            return Icon;
        }
    }

    private string _IconName
    {
        get
        {
            if (_IsDefaultIcon)
            {
                return "AutoEnhanceOn";
            }

            // Not null when reached: a non-default icon with IconName null means Icon is set and
            // non-empty.
            return IconName!;
        }
    }

    private async Task HandleOnSuggestion(string suggestion)
    {
        // Checked here even though the buttons are disabled, so a click that still arrives while
        // Disabled is ignored.
        if (Disabled)
        {
            return;
        }

        await OnSuggestion.InvokeAsync(suggestion);
    }
}
