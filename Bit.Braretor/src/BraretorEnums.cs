namespace Bit.Braretor;

/// <summary>EXIF orientation (tag 274); the values are the tag's.</summary>
public enum BraretorOrientation
{
    Undefined = 0,
    Normal = 1,
    FlipHorizontal = 2,
    Rotate180 = 3,
    FlipVertical = 4,
    /// <summary>Mirrored about the main diagonal.</summary>
    Transpose = 5,
    /// <summary>Turned 90° clockwise to display.</summary>
    Rotate90 = 6,
    /// <summary>Mirrored about the anti-diagonal.</summary>
    Transverse = 7,
    /// <summary>Turned 270° clockwise (90° counter-clockwise) to display.</summary>
    Rotate270 = 8,
}

public enum BraretorImageFormat
{
    Png,
    Jpeg,
    Gif,
    Bmp,
    WebP,
    Ico,
    Avif,
    Tiff,
}

/// <summary>Blend modes of the W3C compositing spec plus Copy, Erase and Add.</summary>
public enum BraretorBlendMode
{
    SourceOver,
    Normal = SourceOver,
    Copy,
    Erase,
    Multiply,
    Screen,
    Overlay,
    Darken,
    Lighten,
    ColorDodge,
    ColorBurn,
    HardLight,
    SoftLight,
    Difference,
    Exclusion,
    Hue,
    Saturation,
    Color,
    Luminosity,
    Add,
}

/// <summary>The HSL adjustment's bands; the order is their index.</summary>
public enum BraretorHueBand
{
    Reds,
    Oranges,
    Yellows,
    Greens,
    Aquas,
    Blues,
    Purples,
    Magentas,
}

public enum BraretorAnchor
{
    TopLeft,
    Top,
    TopRight,
    Left,
    Center,
    Right,
    BottomLeft,
    Bottom,
    BottomRight,
}

public enum BraretorWarpSampling
{
    Nearest,
    Bilinear,
    Bicubic,
}

public enum BraretorResizeMode
{
    /// <summary>Scales to fit inside the box, keeping the aspect ratio.</summary>
    Fit,
    /// <summary>Scales to cover the box, keeping the aspect ratio, then crops at the anchor.</summary>
    Fill,
    /// <summary>Scales to exactly the box.</summary>
    Stretch,
    /// <summary>Like Fit, but never enlarges.</summary>
    Max,
    /// <summary>Keeps the scale and pads to the box at the anchor.</summary>
    Pad,
}

public enum BraretorResamplingFilter
{
    /// <summary>Bilinear for enlarging, Lanczos3 for reducing.</summary>
    Auto,
    Nearest,
    Bilinear,
    Bicubic,
    Lanczos3,
}

public enum BraretorMetadataPolicy
{
    Preserve,
    StripSensitive,
    Remove,
}

public enum BraretorMaxFileSizeStrategy
{
    /// <summary>Lowers the quality of a lossy format first, then the dimensions.</summary>
    ReduceQuality,
    /// <summary>Lowers the dimensions only.</summary>
    ReduceDimensions,
    /// <summary>Fails when the encoded image is too large.</summary>
    Fail,
}

public enum BraretorFillRule
{
    NonZero,
    EvenOdd,
}

public enum BraretorLineCap
{
    Butt,
    Round,
    Square,
}

public enum BraretorLineJoin
{
    Miter,
    Round,
    Bevel,
}

public enum BraretorRadialBlurMode
{
    Zoom,
    Spin,
}

public enum BraretorMaskUnits
{
    Pixels,
    Relative,
}

public enum BraretorMaskMorphology
{
    Expand,
    Contract,
    Border,
}

public enum BraretorMaskCombineMode
{
    Union,
    Intersect,
    Subtract,
    Exclude,
}

public enum BraretorMaskChannel
{
    Alpha,
    Luminance,
}

public enum BraretorAdaptiveThresholdMethod
{
    Mean,
    Sauvola,
}

public enum BraretorTextAlignment
{
    Start,
    Center,
    End,
}

public enum BraretorTextBaseline
{
    Top,
    Middle,
    Alphabetic,
    Bottom,
}

public enum BraretorTrimMode
{
    Auto,
    Transparent,
    Color,
}

public enum BraretorRedactionMode
{
    Solid,
    Pixelate,
    Blur,
}

[Flags]
public enum BraretorColorChannels
{
    Red = 1,
    Green = 2,
    Blue = 4,
    Rgb = Red | Green | Blue,
}
