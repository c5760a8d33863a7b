namespace Bit.BlazorUI;

/// <summary>
/// Custom CSS classes override the default styles.
/// Divs
/// <para>Children of direct children CSS selectors are not supported.</para>
/// <para>You should add your custom CSS to a Root class.</para>
/// <para>You can override the selectors stated below.</para>
/// </summary>
public class BitAiCitationMarkerClassStyles
{
    /// <summary>
    /// Added to the marker's button, which is the root element.
    /// </summary>
    public string? Root { get; init; }
}
