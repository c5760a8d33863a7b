namespace Bit.BlazorUI;

/// <summary>
/// Contains the CSS classes/styles parameters for the <see cref="BitAiStructuredDataView"/> component.
/// </summary>
public class BitAiStructuredDataViewParams : BitComponentBaseParams
{
    /// <summary>
    /// Propagates these parameters to the targeted component.
    /// </summary>
    /// <param name="bitAiStructuredDataView">The component to receive the parameters.</param>
    public void UpdateParameters(BitAiStructuredDataView bitAiStructuredDataView)
    {
        // Only the reference is stored; OnParametersSet calls this on every render, so the view
        // always uses the current cascading instance.
        bitAiStructuredDataView.CascadingParameters = this;
    }
}
