namespace Bit.BlazorUI;

/// <summary>
/// Cascaded parameters for <see cref="BitAiGenerativeUiView"/>.
/// </summary>
public class BitAiGenerativeUiViewParams : BitComponentBaseParams
{
    /// <summary>
    /// Updates the specified BitAiGenerativeUiView component with the current parameters.
    /// </summary>
    /// <param name="bitAiGenerativeUiView">The BitAiGenerativeUiView component to update.</param>
    public void UpdateParameters(BitAiGenerativeUiView bitAiGenerativeUiView) => UpdateBaseParameters(bitAiGenerativeUiView);
}
