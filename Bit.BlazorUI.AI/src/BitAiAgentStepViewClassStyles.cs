namespace Bit.BlazorUI;

/// <summary>Custom CSS classes and styles of BitAiAgentStepView's root and inner elements.</summary>
public class BitAiAgentStepViewClassStyles
{
    /// <summary>Custom CSS class or style of the root element.</summary>
    public string? Root { get; set; }

    /// <summary>Custom CSS class or style of the marker slot.</summary>
    public string? Marker { get; set; }

    /// <summary>Custom CSS class or style of the marker's icon.</summary>
    public string? MarkerIcon { get; set; }

    /// <summary>Custom CSS class or style of the content column.</summary>
    public string? Body { get; set; }

    /// <summary>Custom CSS class or style of the title row.</summary>
    public string? Title { get; set; }

    /// <summary>Custom CSS class or style of the duration, elapsed or settled.</summary>
    public string? Duration { get; set; }

    /// <summary>Custom CSS class or style of the detail line.</summary>
    public string? Detail { get; set; }

    /// <summary>Custom CSS class or style of the summary line.</summary>
    public string? Summary { get; set; }

    /// <summary>Custom CSS class or style of the tool-call list.</summary>
    public string? ToolCalls { get; set; }

    /// <summary>Custom CSS class or style of the tool-call list item.</summary>
    public string? ToolCall { get; set; }

    /// <summary>Class and style entries of each tool call's tag.</summary>
    public BitTagClassStyles? ToolCallTag { get; set; }

    /// <summary>Custom CSS class or style of the failure block.</summary>
    public string? Error { get; set; }

    /// <summary>Class and style entries of the failure block's details toggle; the disclosure wording is a localized string.</summary>
    public BitButtonClassStyles? ErrorDetailButton { get; set; }

    /// <summary>Custom CSS class or style of the opt-in failure detail.</summary>
    public string? ErrorDetail { get; set; }
}
