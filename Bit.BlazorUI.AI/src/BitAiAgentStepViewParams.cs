using System.Runtime.CompilerServices;
using Bit.BlazorUI.Core.Contracts;

namespace Bit.BlazorUI;

/// <summary>Carries shared parameters of related components, declared via attribute once and applied to all of them.</summary>
public class BitAiAgentStepViewParams : BitComponentBaseParams
{
#pragma warning disable 1591
    /// <summary>
    /// NoInlining keeps this method present as a call target; the shown body always throws.
    /// </summary>
    public void UpdateParameters(BitAiAgentStepView bitAiAgentStepView) => UpdateBaseParameters(bitAiAgentStepView);
#pragma warning restore 1591
}
