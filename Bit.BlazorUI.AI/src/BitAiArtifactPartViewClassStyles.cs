/*
 * Class or style values for the root, the nested artifact view and the placeholder tag.
 */
namespace Bit.BlazorUI;

public class BitAiArtifactPartViewClassStyles
{
    public string? Root { get; set; }

    public BitAiArtifactViewClassStyles? ArtifactView { get; set; }

    public BitTagClassStyles? Placeholder { get; set; }
}
