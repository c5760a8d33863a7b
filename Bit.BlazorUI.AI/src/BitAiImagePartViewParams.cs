namespace Bit.BlazorUI;

/// <summary>
/// Cascaded parameters for <see cref="BitAiImagePartView"/>.
/// </summary>
public class BitAiImagePartViewParams : BitComponentBaseParams
{
    /// <summary>
    /// Updates the specified BitAiImagePartView component with the current parameters.
    /// </summary>
    /// <param name="bitAiImagePartView">The BitAiImagePartView component to update.</param>
    public void UpdateParameters(BitAiImagePartView bitAiImagePartView) => UpdateBaseParameters(bitAiImagePartView);
}
