namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// How the image editor closed.
/// </summary>
public enum ImageEditorOutcome
{
    /// <summary>Closed without producing an image.</summary>
    Cancelled,
    /// <summary>Finished, keeping the image as it was.</summary>
    KeepOriginal,
    /// <summary>Finished with an edited image.</summary>
    Edited
}
