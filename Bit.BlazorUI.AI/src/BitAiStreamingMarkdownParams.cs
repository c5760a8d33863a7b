namespace Bit.BlazorUI;

/// <summary>
/// Contains the CSS classes/styles parameters for the <see cref="BitAiStreamingMarkdown"/> component.
/// </summary>
public class BitAiStreamingMarkdownParams : BitComponentBaseParams
{
    /// <summary>
    /// Propagates these parameters to the targeted component.
    /// </summary>
    /// <param name="bitAiStreamingMarkdown">The component to receive the parameters.</param>
    public void UpdateParameters(BitAiStreamingMarkdown bitAiStreamingMarkdown)
    {
        // Only the reference is stored; OnParametersSet calls this on every render, so the
        // component always points at the current cascading instance.
        bitAiStreamingMarkdown.CascadingParameters = this;
    }
}
