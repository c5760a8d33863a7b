/*
 * Carries cascaded defaults for the tool-approval component. The component calls UpdateParameters
 * from OnParametersSet; it applies the shared base properties first and then offers each of its
 * own properties that is not null to the component through TakeFromCascade.
 */
using Microsoft.AspNetCore.Components;

namespace Bit.BlazorUI;

/// <summary>
/// Parameters for the <see cref="BitAiToolApproval"/>.
/// </summary>
[Ignore]
public partial class BitAiToolApprovalParams : BitComponentBaseParams, IBitComponentParams, IBitGeneratedParams
{
    /// <summary>
    /// The name of these params.
    /// </summary>
    public const string ParamName = "BitParams.BitAiToolApproval";

    /// <summary>
    /// The name of these params.
    /// </summary>
    public string Name => ParamName;

    /// <inheritdoc cref="BitAiToolApproval.ApproveAlwaysText"/>
    public string? ApproveAlwaysText { get; set; }

    /// <inheritdoc cref="BitAiToolApproval.ApproveText"/>
    public string? ApproveText { get; set; }

    /// <inheritdoc cref="BitAiToolApproval.Classes"/>
    public BitAiToolApprovalClassStyles? Classes { get; set; }

    /// <inheritdoc cref="BitAiToolApproval.DetailTemplate"/>
    public RenderFragment<BitAiToolCallPart>? DetailTemplate { get; set; }

    /// <inheritdoc cref="BitAiToolApproval.RejectText"/>
    public string? RejectText { get; set; }

    /// <inheritdoc cref="BitAiToolApproval.ShowApproveAlways"/>
    public bool? ShowApproveAlways { get; set; }

    /// <inheritdoc cref="BitAiToolApproval.Styles"/>
    public BitAiToolApprovalClassStyles? Styles { get; set; }

    /// <summary>
    /// Called on every parameter pass of the component, so the values are offered again each time
    /// parameters are set.
    /// </summary>
    public void UpdateParameters(BitAiToolApproval bitAiToolApproval)
    {
        // A null component is ignored rather than raising an error.
        if (bitAiToolApproval is null)
            return;

        // Base properties such as Class, Style and Disabled are applied before this type's own
        // properties.
        UpdateBaseParameters(bitAiToolApproval);

        // Null here means not provided, so a cascade never pushes a null value into the component;
        // each property below is offered only when it has a value.
        if (ApproveAlwaysText is not null)
        {
            // The getter and setter lambdas let TakeFromCascade read and write the matching
            // property on the component under the given parameter name.
            bitAiToolApproval.TakeFromCascade(nameof(ApproveAlwaysText), ApproveAlwaysText, a => a.ApproveAlwaysText, (a, v) => a.ApproveAlwaysText = v);
        }

        if (ApproveText is not null)
        {
            bitAiToolApproval.TakeFromCascade(nameof(ApproveText), ApproveText, a => a.ApproveText, (a, v) => a.ApproveText = v);
        }

        if (Classes is not null)
        {
            bitAiToolApproval.TakeFromCascade(nameof(Classes), Classes, a => a.Classes, (a, v) => a.Classes = v);
        }

        if (DetailTemplate is not null)
        {
            bitAiToolApproval.TakeFromCascade(nameof(DetailTemplate), DetailTemplate, a => a.DetailTemplate, (a, v) => a.DetailTemplate = v);
        }

        if (RejectText is not null)
        {
            bitAiToolApproval.TakeFromCascade(nameof(RejectText), RejectText, a => a.RejectText, (a, v) => a.RejectText = v);
        }

        if (ShowApproveAlways is not null)
        {
            // ShowApproveAlways is a nullable bool so that an explicit false can be cascaded apart
            // from unset; .Value unwraps it to the component's plain bool.
            bitAiToolApproval.TakeFromCascade(nameof(ShowApproveAlways), ShowApproveAlways.Value, a => a.ShowApproveAlways, (a, v) => a.ShowApproveAlways = v);
        }

        if (Styles is not null)
        {
            bitAiToolApproval.TakeFromCascade(nameof(Styles), Styles, a => a.Styles, (a, v) => a.Styles = v);
        }
    }
}
