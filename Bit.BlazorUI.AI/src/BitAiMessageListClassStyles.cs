/*
 * Optional CSS values for the list's root and content elements.
 */
namespace Bit.BlazorUI;

public class BitAiMessageListClassStyles
{
    public string? Root { get; set; }
    public string? Content { get; set; }
}
