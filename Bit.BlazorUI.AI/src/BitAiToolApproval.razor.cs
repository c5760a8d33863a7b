using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BlazorUI;

/// <summary>
/// A component that renders a human-in-the-loop approval for a tool call. If a <see cref="Session"/> is assigned,
/// the decision is passed to the chat session's pending approval for the call; otherwise, it updates the call's
/// <see cref="BitAiToolCallPart.Approval"/> directly. In both cases <see cref="OnDecision"/> is raised.
/// </summary>
public partial class BitAiToolApproval : BitAiComponentBase
{
    /// <summary>
    /// Tracks whether the current call's tool is destructive, so the root class and the approve
    /// button's error styling follow the call's risk.
    /// </summary>
    private bool _isDestructive;

    [CascadingParameter(Name = "BitParams.BitAiToolApproval")]
    public BitAiToolApprovalParams? CascadingParameters { get; set; }

    /// <summary>
    /// The text rendered in the approve-always button. Defaults to <see cref="Strings.ApproveAlways"/>.
    /// </summary>
    [Parameter] public string? ApproveAlwaysText { get; set; }

    /// <summary>
    /// The text rendered in the approve button. Defaults to <see cref="Strings.Approve"/>.
    /// </summary>
    [Parameter] public string? ApproveText { get; set; }

    /// <summary>
    /// The tool call pending approval.
    /// </summary>
    [Parameter, EditorRequired] public BitAiToolCallPart Call { get; set; } = default!;

    /// <summary>
    /// Custom CSS classes for different elements of the approval.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiToolApprovalClassStyles? Classes { get; set; }

    /// <summary>
    /// The supplement for arguments of the call, like a diff for a file edit or an amount for a payment.
    /// </summary>
    [Parameter] public RenderFragment<BitAiToolCallPart>? DetailTemplate { get; set; }

    /// <summary>
    /// Callback that is invoked once a decision is accepted *(approved, approved always, or rejected)*.
    /// </summary>
    [Parameter] public EventCallback<BitAiApprovalDecision> OnDecision { get; set; }

    /// <summary>
    /// Whether to show the approve-always button. Defaults to <c>true</c>. The button is also hidden for calls that disallow it.
    /// </summary>
    [Parameter] public bool ShowApproveAlways { get; set; } = true;

    /// <summary>
    /// The text rendered in the reject button. Defaults to <see cref="Strings.Reject"/>.
    /// </summary>
    [Parameter] public string? RejectText { get; set; }

    /// <summary>
    /// The chat session that owns the call. If not assigned, the decision is applied to the call directly.
    /// </summary>
    [Parameter] public BitAiChatSession? Session { get; set; }

    /// <summary>
    /// Custom CSS styles for different elements of the approval.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiToolApprovalClassStyles? Styles { get; set; }

    protected override string RootElementClass => "bit-aitap";

    protected override void RegisterCssClasses()
    {
        // The destructive modifier is read through a closure, so it only changes after
        // ClassBuilder.Reset() rebuilds the class value.
        ClassBuilder.Register(() => Classes?.Root).Register(() => _isDestructive ? "bit-aitap-dst" : string.Empty);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    protected override void OnParametersSet()
    {
        // Cascaded values are applied first, so the risk check below and the base logic see the
        // merged parameters.
        CascadingParameters?.UpdateParameters(this);

        // A missing Call or Definition counts as not destructive, so no error styling is applied.
        bool isDestructive = Call?.Definition?.Risk == BitAiToolRisk.Destructive;

        // Resets the class builder only when the risk flag flips, so the class string is not
        // rebuilt on every parameter set.
        if (_isDestructive != isDestructive)
        {
            _isDestructive = isDestructive;

            ClassBuilder.Reset();
        }

        base.OnParametersSet();
    }

    /// <summary>
    /// Falls back to the raw tool name when the definition has no display name.
    /// </summary>
    private string _DisplayName => Call.Definition?.DisplayName ?? Call.ToolName;

    /// <summary>
    /// The host can hide approve-always, but it can never show it for a call that disallows it.
    /// </summary>
    private bool _ShowApproveAlways => ShowApproveAlways && Call.AllowApproveAlways;

    private Task HandleOnReject() => DecideAsync(BitAiApprovalDecision.Rejected);

    private Task HandleOnApproveAlways() => DecideAsync(BitAiApprovalDecision.ApprovedAlways);

    private Task HandleOnApprove() => DecideAsync(BitAiApprovalDecision.Approved);

    [SuppressMessage("Major Bug", "S2589:Boolean expressions should not be gratuitous")]
    private async Task DecideAsync(BitAiApprovalDecision decision)
    {
        // Guards against clicks that still arrive while the component is disabled.
        if (Disabled)
            return;

        if (Session is not null)
        {
            // The session has the final say; a refused approval (for example, an unknown or
            // already decided call) raises no OnDecision.
            if (Session.Approve(Call.ToolCallId, decision) is false)
                return;
        }
        else
        {
            // Without a session, only calls still awaiting approval can be decided, so a second
            // click does not overwrite an earlier decision.
            if (Call.Status is not BitAiToolCallStatus.AwaitingApproval)
                return;

            Call.SetApproval(decision);
        }

        // Reports the decision the call actually recorded when it has one; for example, a session
        // that stores Approved for an ApprovedAlways click reports Approved. It falls back to the
        // requested decision when the call shows None.
        await OnDecision.InvokeAsync(Call.Approval is BitAiApprovalDecision.Undecided ? decision : Call.Approval);
    }
}
