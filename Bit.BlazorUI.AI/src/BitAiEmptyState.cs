/*
 * Holds per-part CSS class or style strings for the AI empty-state component, and a cascading
 * parameter bag whose values fill in that component's parameters. The component calls
 * UpdateParameters each time its parameters are set, before it builds the inner empty-state
 * classes and styles. A cascaded value therefore takes effect only where the component's own
 * parameter is still null, so an explicitly passed non-null value always wins.
 */
using System.Diagnostics.CodeAnalysis;

namespace Bit.BlazorUI;

public class BitAiEmptyStateClassStyles
{
    public string? Root { get; set; }

    public string? Icon { get; set; }

    public string? Title { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// The component maps Suggestions onto the inner empty state's Content slot, in both its
    /// classes and its styles.
    /// </summary>
    public string? Suggestions { get; set; }

    /// <summary>
    /// Typed as button class styles rather than a string because each suggestion is rendered as a
    /// BitButton.
    /// </summary>
    public BitButtonClassStyles? Suggestion { get; set; }
}

public class BitAiEmptyStateParams : BitComponentBaseParams
{
    /// <summary>
    /// Copies every non-null property from this instance onto the matching parameter on the target component,
    /// only where that parameter of the target is still null.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void UpdateParameters(BitAiEmptyState bitAiEmptyState)
    {
        // Each assignment only fills a null. A value copied in here stays on the component, so a
        // later change to the cascaded value does not replace it while the component's property
        // still holds the earlier value.
        bitAiEmptyState.Dir ??= Dir;
        bitAiEmptyState.Classes ??= Classes;
        bitAiEmptyState.Styles ??= Styles;
        bitAiEmptyState.Description ??= Description;
        bitAiEmptyState.DescriptionTemplate ??= DescriptionTemplate;
        bitAiEmptyState.HeadingLevel ??= HeadingLevel;
        // Filling Icon or IconName turns off the default AutoEnhanceOn icon. The default applies
        // only when Icon is null or empty and IconName is null.
        bitAiEmptyState.Icon ??= Icon;
        bitAiEmptyState.IconName ??= IconName;
        bitAiEmptyState.IconTemplate ??= IconTemplate;
        bitAiEmptyState.Suggestions ??= Suggestions;
        bitAiEmptyState.Title ??= Title;
        bitAiEmptyState.TitleTemplate ??= TitleTemplate;
    }

    /// <inheritdoc cref="BitAiEmptyState.Classes"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.Classes))] public BitAiEmptyStateClassStyles? Classes { get; set; }

    /// <inheritdoc cref="BitAiEmptyState.Description"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.Description))] public string? Description { get; set; }

    /// <inheritdoc cref="BitAiEmptyState.DescriptionTemplate"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.DescriptionTemplate))] public RenderFragment? DescriptionTemplate { get; set; }

    /// <inheritdoc cref="BitAiEmptyState.HeadingLevel"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.HeadingLevel))] public int? HeadingLevel { get; set; }

    /// <inheritdoc cref="BitAiEmptyState.Icon"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.Icon))] public BitIconInfo? Icon { get; set; }

    /// <inheritdoc cref="BitAiEmptyState.IconName"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.IconName))] public string? IconName { get; set; }

    /// <inheritdoc cref="BitAiEmptyState.IconTemplate"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.IconTemplate))] public RenderFragment? IconTemplate { get; set; }

    /// <inheritdoc cref="BitAiEmptyState.Styles"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.Styles))] public BitAiEmptyStateClassStyles? Styles { get; set; }

    /// <inheritdoc cref="BitAiEmptyState.Suggestions"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.Suggestions))] public IReadOnlyList<string>? Suggestions { get; set; }

    /// <inheritdoc cref="BitAiEmptyState.Title"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.Title))] public string? Title { get; set; }

    /// <inheritdoc cref="BitAiEmptyState.TitleTemplate"/>
    [CascadingParameter(Name = nameof(BitAiEmptyState.TitleTemplate))] public RenderFragment? TitleTemplate { get; set; }
}
