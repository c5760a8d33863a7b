namespace Bit.BlazorUI;

/// <summary>
/// Defines the class and style overrides for the prompt input tools.
/// </summary>
public class BitAiPromptInputClassStyles
{
    /// <summary>Class and style overrides for the root container element.</summary>
    public string? Root { get; set; }

    /// <summary>Class and style overrides for the file-drop overlay element.</summary>
    public string? DropOverlay { get; set; }

    /// <summary>Class and style overrides for the attachment chips container element.</summary>
    public string? Attachments { get; set; }

    /// <summary>Class and style overrides for the attachment chips.</summary>
    public BitAiAttachmentChipClassStyles? AttachmentChip { get; set; }

    /// <summary>Class and style overrides for the attachment notice bar.</summary>
    public BitMessageClassStyles? Notice { get; set; }

    /// <summary>Class and style overrides for the dropdown menu popup element.</summary>
    public string? Menu { get; set; }

    /// <summary>Class and style overrides for the dropdown menu items.</summary>
    public string? MenuItem { get; set; }

    /// <summary>Class and style overrides for the dropdown menu item icon slot.</summary>
    public string? MenuItemIcon { get; set; }

    /// <summary>Class and style overrides for the dropdown menu item label.</summary>
    public string? MenuItemLabel { get; set; }

    /// <summary>Class and style overrides for the dropdown menu item hint text.</summary>
    public string? MenuItemHint { get; set; }

    /// <summary>Class and style overrides for the card body element.</summary>
    public string? Body { get; set; }

    /// <summary>Class and style overrides for the prefix slot element.</summary>
    public string? Prefix { get; set; }

    /// <summary>Class and style overrides for the prompt input textarea.</summary>
    public string? Input { get; set; }

    /// <summary>Class and style overrides for the input tools container element.</summary>
    public string? Tools { get; set; }

    /// <summary>Class and style overrides for the attach button.</summary>
    public BitButtonClassStyles? AttachButton { get; set; }

    /// <summary>Class and style overrides for the voice input.</summary>
    public BitAiVoiceInputClassStyles? VoiceInput { get; set; }

    /// <summary>Class and style overrides for the send and stop button.</summary>
    public BitButtonClassStyles? SendButton { get; set; }

    /// <summary>Class and style overrides for the interim transcript chip.</summary>
    public string? Interim { get; set; }

    /// <summary>Class and style overrides for the footer element.</summary>
    public string? Footer { get; set; }

    /// <summary>Class and style overrides for the hint text.</summary>
    public string? Hint { get; set; }

    /// <summary>Class and style overrides for the character counter.</summary>
    public string? Counter { get; set; }

    /// <summary>Class and style overrides for the live region element.</summary>
    public string? LiveRegion { get; set; }
}
