using System.Runtime.CompilerServices;

namespace Bit.BlazorUI;

/// <summary>
/// Represents the parameters that can be passed to the BitAiMessageActions component.
/// </summary>
public class BitAiMessageActionsParams : BitComponentBaseParams
{
    /// <summary>
    /// Called at the start of every parameter update, before the component computes its player
    /// state.
    /// </summary>
    public void UpdateParameters(BitAiMessageActions bitAiMessageActions) => UpdateBaseParameters(bitAiMessageActions);
}
