namespace Bit.BlazorUI;

/// <summary>
/// Defines the class and style overrides for the prompt input tools.
/// </summary>
public class BitAiPromptInputClassStyles
{
    /// <summary>Class and style overrides for the root container element.</summary>
    public string? Root { get; }

    /// <summary>Class and style overrides for the file-drop overlay element.</summary>
    public string? DropOverlay { get; }

    /// <summary>Class and style overrides for the attachment chips container element.</summary>
    public string? Attachments { get; }

    /// <summary>Class and style overrides for the attachment chips.</summary>
    public BitAiAttachmentChipClassStyles? AttachmentChip { get; }

    /// <summary>Class and style overrides for the attachment notice bar.</summary>
    public BitMessageClassStyles? Notice { get; }

    /// <summary>Class and style overrides for the dropdown menu popup element.</summary>
    public string? Menu { get; }

    /// <summary>Class and style overrides for the dropdown menu items.</summary>
    public string? MenuItem { get; }

    /// <summary>Class and style overrides for the dropdown menu item icon slot.</summary>
    public string? MenuItemIcon { get; }

    /// <summary>Class and style overrides for the dropdown menu item label.</summary>
    public string? MenuItemLabel { get; }

    /// <summary>Class and style overrides for the dropdown menu item hint text.</summary>
    public string? MenuItemHint { get; }

    /// <summary>Class and style overrides for the card body element.</summary>
    public string? Body { get; }

    /// <summary>Class and style overrides for the prefix slot element.</summary>
    public string? Prefix { get; }

    /// <summary>Class and style overrides for the prompt input textarea.</summary>
    public string? Input { get; }

    /// <summary>Class and style overrides for the input tools container element.</summary>
    public string? Tools { get; }

    /// <summary>Class and style overrides for the attach button.</summary>
    public BitButtonClassStyles? AttachButton { get; }

    /// <summary>Class and style overrides for the voice input.</summary>
    public BitAiVoiceInputClassStyles? VoiceInput { get; }

    /// <summary>Class and style overrides for the send and stop button.</summary>
    public BitButtonClassStyles? SendButton { get; }

    /// <summary>Class and style overrides for the interim transcript chip.</summary>
    public string? Interim { get; }

    /// <summary>Class and style overrides for the footer element.</summary>
    public string? Footer { get; }

    /// <summary>Class and style overrides for the hint text.</summary>
    public string? Hint { get; }

    /// <summary>Class and style overrides for the character counter.</summary>
    public string? Counter { get; }

    /// <summary>Class and style overrides for the live region element.</summary>
    public string? LiveRegion { get; }
}
