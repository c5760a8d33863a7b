/*
 * Records an image's size, format and orientation. DisplaySize is the width and height after the
 * orientation transform, and MimeType follows from the format.
 */
using System.Drawing;

namespace Bit.Braretor;

public sealed record BraretorImageInfo(
    int Width,
    int Height,
    BraretorImageFormat Format,
    BraretorOrientation Orientation = BraretorOrientation.Normal,
    bool? HasAlpha = null,
    bool IsAnimated = false)
{
    public Size DisplaySize => BraretorOrientationMath.Transform(Orientation, new Size(Width, Height));
    public string MimeType => BraretorImageFormats.GetMimeType(Format);
}
