/*
 * Shows one artifact part of a conversation. Each parameter update applies cascaded defaults, then
 * resolves the artifact by the part's id. The render shows that artifact at the part's version, or
 * a small outlined tag titled with the id when none is found.
 */
using Microsoft.AspNetCore.Components;

namespace Bit.BlazorUI;

public partial class BitAiArtifactPartView
{
    BitAiArtifact? _artifact;
    BitAiIconClassesCache<BitTagClassStyles> _placeholderClasses = new();

    BitTagClassStyles _PlaceholderClasses => _placeholderClasses.Get(
        "bit-icon-ai bit-icon-ai--MapLayers",
        Classes?.Placeholder,
        BitAiIconClasses.With);

    [EditorRequired]
    [Parameter] public BitAiArtifactPart? Part { get; set; }
    [Parameter] public BitAiConversation? Conversation { get; set; }

    [Parameter, ResetClassBuilder] public BitAiArtifactPartViewClassStyles? Classes { get; set; }
    [Parameter, ResetStyleBuilder] public BitAiArtifactPartViewClassStyles? Styles { get; set; }

    [CascadingParameter(Name = "BitParams.BitAiArtifactPartView")] public BitAiArtifactPartViewParams? CascadingParameters { get; set; }

    protected override string RootElementClass => "bit-aiapv";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);
    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);
        // Part is assumed non-null here; a null Conversation or an unmatched id yields null, so
        // the placeholder renders.
        _artifact = Conversation?.FindArtifact(Part!.ArtifactId);
        base.OnParametersSet();
    }
}
