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
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateParameters(BitAiMessageActions bitAiMessageActions) => throw new NotSupportedException("Linked away");
}
