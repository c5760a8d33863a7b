/*
 * Maps an agent run status to a localized label and a color, then renders them as a small outlined
 * BitTag inside a span that carries the component's id, class, style and splatted attributes. The
 * text and color are recomputed from Status on every render, so setting that parameter is all a
 * parent has to do.
 */
namespace Bit.BlazorUI;

/// <summary>
/// The status of an agent run as a small colored tag.
/// </summary>
public class BitAiAgentStatusBadge : BitAiComponentBase
{
    /// <summary>Custom CSS classes for the elements of the badge.</summary>
    [Parameter, ResetClassBuilder] public BitAiAgentStatusBadgeClassStyles? Classes { get; set; }

    /// <summary>The status to show.</summary>
    [Parameter] public BitAiAgentRunStatus Status { get; set; }

    /// <summary>Custom CSS styles for the elements of the badge.</summary>
    [Parameter, ResetStyleBuilder] public BitAiAgentStatusBadgeClassStyles? Styles { get; set; }

    protected override string RootElementClass => "bit-aiasb";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    /// <summary>
    /// Each listed status takes its string from the cascaded Strings; any value not listed here
    /// falls through to AgentIdle.
    /// </summary>
    private string _Text => Status switch
    {
        BitAiAgentRunStatus.Planning => Strings.AgentPlanning,
        BitAiAgentRunStatus.Running => Strings.AgentRunning,
        BitAiAgentRunStatus.WaitingForInput => Strings.WaitingForYou,
        BitAiAgentRunStatus.Completed => Strings.AgentCompleted,
        BitAiAgentRunStatus.Failed => Strings.AgentFailed,
        BitAiAgentRunStatus.Cancelled => Strings.AgentCancelled,
        _ => Strings.AgentIdle
    };

    /// <summary>
    /// Cancelled has no arm of its own, so like any unlisted status it gets SecondaryForeground;
    /// Planning and Running share Info.
    /// </summary>
    private BitColor _Color => Status switch
    {
        BitAiAgentRunStatus.Completed => BitColor.Success,
        BitAiAgentRunStatus.Failed => BitColor.Error,
        BitAiAgentRunStatus.WaitingForInput => BitColor.Warning,
        BitAiAgentRunStatus.Running or BitAiAgentRunStatus.Planning => BitColor.Info,
        _ => BitColor.SecondaryForeground
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        // role=status makes the span a polite live region, so screen readers can announce the new
        // label when the status changes.
        builder.AddAttribute(5, "role", "status");
        builder.AddElementReferenceCapture(6, element => RootElement = element);

        // Classes.Tag and Styles.Tag pass straight to the inner tag, while the Root entries go
        // through the builders registered above.
        builder.OpenComponent<BitTag>(7);
        builder.AddComponentParameter(8, nameof(BitTag.Text), _Text);
        builder.AddComponentParameter(9, nameof(BitTag.Color), _Color);
        builder.AddComponentParameter(10, nameof(BitTag.Size), BitSize.Small);
        builder.AddComponentParameter(11, nameof(BitTag.Variant), BitVariant.Outline);
        builder.AddComponentParameter(12, nameof(BitTag.Classes), Classes?.Tag);
        builder.AddComponentParameter(13, nameof(BitTag.Styles), Styles?.Tag);
        builder.CloseComponent();

        builder.CloseElement();
    }
}
