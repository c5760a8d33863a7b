namespace Bit.BlazorUI;

/// <summary>
/// Custom CSS classes override the default styles.
/// Divs
/// <para>Children of direct children CSS selectors are not supported.</para>
/// <para>You should add your custom CSS to a Root class.</para>
/// <para>You can override the selectors stated below.</para>
/// </summary>
public class BitAiChatMessageClassStyles
{
    /// <summary>
    /// Applied to the root element alongside the component's own class.
    /// </summary>
    public string? Root { get; init; }

    public string? System { get; init; }

    public string? Attachments { get; init; }

    public string? Bubble { get; init; }

    public string? Actions { get; init; }

    /// <summary>
    /// Nested style set passed on to the edit button.
    /// </summary>
    public BitButtonClassStyles? EditButton { get; init; }

    public string? Editor { get; init; }

    public string? EditorActions { get; init; }

    public BitButtonClassStyles? CancelButton { get; init; }

    public BitButtonClassStyles? SaveButton { get; init; }

    public string? Body { get; init; }

    /// <summary>
    /// Nested style set passed on to the message actions component.
    /// </summary>
    public BitAiMessageActionsClassStyles? MessageActions { get; init; }

    public string? FollowUps { get; init; }

    public BitButtonClassStyles? FollowUpButton { get; init; }
}
