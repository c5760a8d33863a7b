namespace Bit.Braretor;


/// <summary>
/// Builds annotations from pointer gestures.
/// </summary>
public interface IBraretorEditorTool
{
    /// <summary>The annotation for the gesture as it stands.</summary>
    BraretorAnnotation? BuildPreview(BraretorToolDrag drag, BraretorEditorToolSettings settings);


    /// <summary>The annotation for the completed gesture.</summary>
    BraretorAnnotation? BuildFinal(BraretorToolDrag drag, BraretorEditorToolSettings settings);
}
