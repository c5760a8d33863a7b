namespace Bit.BlazorUI;

/// <summary>
/// The class styles of the <see cref="BitAiToolCallView"/> component.
/// </summary>
public class BitAiToolCallViewClassStyles
{
    /// <summary>
    /// Style for the root container.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// Style for the header row.
    /// </summary>
    public string? Header { get; set; }

    /// <summary>
    /// Style for the collapsed status line.
    /// </summary>
    public string? StatusLine { get; set; }

    /// <summary>
    /// Style for the chevron icon.
    /// </summary>
    public string? ExpanderIcon { get; set; }

    /// <summary>
    /// Style for the tool icon.
    /// </summary>
    public string? Icon { get; set; }

    /// <summary>
    /// Style for the title text.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Style for the status text.
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// Classes for the spinner shown while running.
    /// </summary>
    public BitLoadingClassStyles? Spinner { get; set; }

    /// <summary>
    /// Classes for the progress bar shown while running.
    /// </summary>
    public BitProgressClassStyles? Progress { get; set; }

    /// <summary>
    /// Style for the expanded body.
    /// </summary>
    public string? Body { get; set; }

    /// <summary>
    /// Style for the latest progress message.
    /// </summary>
    public string? ProgressMessage { get; set; }

    /// <summary>
    /// Style for each labeled section inside the body.
    /// </summary>
    public string? Section { get; set; }

    /// <summary>
    /// Style for the label of each section.
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// Style for the raw text passthrough.
    /// </summary>
    public string? RawText { get; set; }

    /// <summary>
    /// Classes for the tool approval widget.
    /// </summary>
    public BitAiToolApprovalClassStyles? Approval { get; set; }
}

/// <summary>
/// Cascading parameters of the <see cref="BitAiToolCallView"/> component.
/// </summary>
public partial class BitAiToolCallViewParams : BitComponentBaseParams
{
}
