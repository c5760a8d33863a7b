/*
 * Builds the table of JSON codecs for document contents. Each codec pairs a JSON name and a
 * concrete type, under its group's base type, with a write delegate that emits the type's members
 * through BraretorJsonWriter and a read delegate that rebuilds it from a BraretorJsonReader. The
 * All property gathers four groups: operations, masks, layers and annotations, each made by its
 * own factory. The mask, layer and annotation factories wrap the type-specific delegates. Writing
 * emits the shared base members, most of them only when they differ from their defaults, then the
 * type's own members. Reading builds the object, copies it with a record `with`, then sets the
 * shared members from JSON using the same defaults; malformed structure becomes a
 * BraretorImageDocumentFormatException whose message starts with the reader's path.
 */
using System;
using System.Buffers.Binary;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace Bit.Braretor;

/// <summary>
/// The JSON codecs this library ships: the encoding of every operation, filter, adjustment, transform, mask, layer, and
/// annotation a document can hold.
/// </summary>
internal static class BraretorBuiltInCodecs
{
    /// <summary>Every codec this library ships.</summary>
    public static System.Collections.Generic.IEnumerable<BraretorCodec> All
    {
        // Each access calls the four builders again, so it yields a new list of new codec objects.
        // Names repeat across groups: "rectangle" is both a mask and an annotation, and "image" is
        // both a layer and an annotation. Only the base type each factory stores beside the name
        // tells such codecs apart.
        get
        {
            var result = new System.Collections.Generic.List<BraretorCodec>();
            result.AddRange(Operations());
            result.AddRange(Masks());
            result.AddRange(Layers());
            result.AddRange(Annotations());
            return result;
        }
    }

    /// <summary>
    /// Operation codecs, each registered under IBraretorImageOperation through Op or Amount. Most
    /// readers pass a fallback for optional members, so a rotate that omits "sampling" still reads
    /// as Bicubic. Members read with no fallback, such as rotate's "degrees", get no such default
    /// here.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<BraretorCodec> Operations() => new[]
    {
        Op<BraretorAutoOrientOperation>("autoOrient", static (_, _) => { }, static _ => BraretorAutoOrientOperation.Instance),
        Op<BraretorCropOperation>("crop", static (w, o) => w.Write("rectangle", o.Rectangle),
            static r => new BraretorCropOperation(r.GetRectangle("rectangle"))),
        Op<BraretorAspectCropOperation>("cropToAspect",
            static (w, o) => { WriteRatio(w, o.Ratio); w.WriteEnum("anchor", o.Anchor); },
            static r => new BraretorAspectCropOperation(ReadRatio(r), r.GetEnum("anchor", BraretorAnchor.Center))),
        Op<BraretorSmartCropOperation>("smartCrop", static (w, o) =>
        {
            // The ratio goes out as a bare two-number array, which ReadRatio accepts in exactly
            // that form.
            WriteRatio(w, o.Ratio);
            // All seven options are written every time, even when they equal the defaults. On read
            // they are taken from the JSON, so later changes to BraretorSmartCropOptions.Default
            // do not alter what a written document decodes to.
            w.WriteObject("options", s => s
                .Write("analysisSize", o.Options.AnalysisSize)
                .Write("detailWeight", o.Options.DetailWeight)
                .Write("saturationWeight", o.Options.SaturationWeight)
                .Write("skinWeight", o.Options.SkinWeight)
                .Write("compositionWeight", o.Options.CompositionWeight)
                .Write("edgePenalty", o.Options.EdgePenalty)
                .Write("searchSteps", o.Options.SearchSteps));
        }, static r =>
        {
            // Defaults apply at two levels. A missing "options" object yields the whole default
            // set. A present object that lacks a member takes that member's default, so
            // {"options":{"searchSteps":4}} keeps every weight at its default and changes only
            // SearchSteps.
            var defaults = BraretorSmartCropOptions.Default;
            var options = r.GetObject("options") is { } op
                ? new BraretorSmartCropOptions
                {
                    AnalysisSize = op.GetInt32("analysisSize", defaults.AnalysisSize),
                    DetailWeight = op.GetDouble("detailWeight", defaults.DetailWeight),
                    SaturationWeight = op.GetDouble("saturationWeight", defaults.SaturationWeight),
                    SkinWeight = op.GetDouble("skinWeight", defaults.SkinWeight),
                    CompositionWeight = op.GetDouble("compositionWeight", defaults.CompositionWeight),
                    EdgePenalty = op.GetDouble("edgePenalty", defaults.EdgePenalty),
                    SearchSteps = op.GetInt32("searchSteps", defaults.SearchSteps)
                }
                : defaults;
            // ReadRatio throws when "ratio" is missing or is not a two-number array, so a smart
            // crop cannot decode without one.
            return new BraretorSmartCropOperation(ReadRatio(r), options);
        }),
        Op<BraretorResizeOperation>("resize", WriteResize, ReadResize),
        Op<BraretorResizeCropOperation>("resizeCrop",
            static (w, o) =>
            {
                // The nested resize uses the same writer as the stand-alone "resize" codec, so the
                // inner object has exactly the shape ReadResize expects. On read, a missing
                // "resize" throws rather than defaulting.
                w.WriteObject("resize", s => WriteResize(s, o.Resize));
                // The crop rectangle sits beside the nested resize, not inside it, and is read
                // through GetRectangle with no fallback.
                w.Write("crop", o.Crop);
            },
            static r => new BraretorResizeCropOperation(
                (r.GetObject("resize") ?? throw new BraretorImageDocumentFormatException(r.Path + " has no \"resize\".")) is var inner
                    ? ReadResize(inner)
                    : default!,
                r.GetRectangle("crop"))),
        Op<BraretorRotateOperation>("rotate", static (w, o) =>
            w.Write("degrees", o.Degrees).Write("background", o.Background)
             .Write("expandCanvas", o.ExpandCanvas).WriteEnum("sampling", o.Sampling),
            static r => new BraretorRotateOperation(r.GetDouble("degrees"), r.GetColor("background", default),
                r.GetBoolean("expandCanvas", true), r.GetEnum("sampling", BraretorWarpSampling.Bicubic))),
        Op<BraretorOrientationOperation>("orient", static (w, o) => w.WriteEnum("orientation", o.Orientation),
            static r => new BraretorOrientationOperation(r.GetEnum("orientation", BraretorOrientation.Normal))),
        Op<BraretorStraightenOperation>("straighten", static (w, o) =>
            w.Write("degrees", o.Degrees).WriteEnum("sampling", o.Sampling),
            static r => new BraretorStraightenOperation(r.GetDouble("degrees"), r.GetEnum("sampling", BraretorWarpSampling.Bicubic))),
        Op<BraretorCanvasSizeOperation>("canvasSize", static (w, o) =>
        {
            // A canvas size takes one of two shapes: a fixed size with an anchor, or four margins.
            // The reader picks the shape by whether "size" is present, so only the members of the
            // chosen shape are written.
            if (o.Size is { } size)
            {
                w.Write("size", size).WriteEnum("anchor", o.Anchor);
            }
            else
            {
                w.Write("left", o.Left).Write("top", o.Top).Write("right", o.Right).Write("bottom", o.Bottom);
            }
            // The background is written in both shapes and reads back with default as its
            // fallback.
            w.Write("background", o.Background);
        }, static r =>
        {
            // Read once up front because both branches need it.
            var background = r.GetColor("background", default);
            // Without "size", absent margins read as 0, so {"left":10} decodes as Margins(10, 0,
            // 0, 0, background). With a size, the anchor falls back to Center.
            return r.GetNullableSize("size") is { } size
                ? new BraretorCanvasSizeOperation(size.Width, size.Height, r.GetEnum("anchor", BraretorAnchor.Center), background)
                : BraretorCanvasSizeOperation.Margins(r.GetInt32("left", 0), r.GetInt32("top", 0),
                    r.GetInt32("right", 0), r.GetInt32("bottom", 0), background);
        }),
        Op<BraretorSkewOperation>("skew", static (w, o) => w.Write("degreesX", o.DegreesX).Write("degreesY", o.DegreesY)
             .Write("background", o.Background).WriteEnum("sampling", o.Sampling),
            static r => new BraretorSkewOperation(r.GetDouble("degreesX", 0), r.GetDouble("degreesY", 0),
                r.GetColor("background", default), r.GetEnum("sampling", BraretorWarpSampling.Bilinear))),
        Op<BraretorAffineTransformOperation>("affine", static (w, o) =>
        {
            // The six entries are written in the order M11, M12, M21, M22, M31, M32, the same
            // order the Matrix3x2 constructor takes, so the reader can pass them straight through.
            // The identity writes [1,0,0,1,0,0], and a pure translation by (5, 7) writes
            // [1,0,0,1,5,7].
            var m = o.Matrix;
            w.Write("matrix", new[] { m.M11, m.M12, m.M21, m.M22, m.M31, m.M32 });
            // The name is written with the rest; on read it falls back to null.
            w.Write("outputSize", o.OutputSize).Write("background", o.Background)
             .WriteEnum("sampling", o.Sampling).Write("name", o.Name);
        }, static r =>
        {
            // A missing matrix and one of the wrong length fail alike with the same message; five
            // or seven numbers are not padded or trimmed.
            var m = r.GetSingles("matrix") is { } values && values.Length == 6
                ? values
                : throw new BraretorImageDocumentFormatException(r.Path + ".matrix should hold six numbers.");
            // Sampling falls back to Bilinear here, as for skew and perspective, while rotate and
            // straighten fall back to Bicubic.
            return new BraretorAffineTransformOperation(
                new Matrix3x2(m[0], m[1], m[2], m[3], m[4], m[5]),
                r.GetNullableSize("outputSize"), r.GetColor("background", default),
                r.GetEnum("sampling", BraretorWarpSampling.Bilinear), r.GetString("name", null));
        }),
        Op<BraretorPerspectiveTransformOperation>("perspective", static (w, o) =>
        {
            // Corners are held as PointF but written as Vector2 values; the reader converts what
            // GetPoints returns back to PointF.
            w.Write("corners", o.DestinationCorners.Select(c => new Vector2(c.X, c.Y)).ToArray());
            w.Write("outputSize", o.OutputSize).Write("background", o.Background)
             .WriteEnum("sampling", o.Sampling).Write("straighten", o.IsStraightening);
        }, static r =>
        {
            // Converted to PointF because both the Straighten factory and the constructor below
            // take PointF corners.
            var corners = r.GetPoints("corners").Select(p => new PointF(p.X, p.Y)).ToArray();
            var outputSize = r.GetNullableSize("outputSize");
            var background = r.GetColor("background", default);
            var sampling = r.GetEnum("sampling", BraretorWarpSampling.Bilinear);
            // The "straighten" flag chooses how the operation is built. When it is true,
            // Straighten is used and an output size is required, so straighten with no
            // "outputSize" is rejected. When it is false or absent, the plain constructor takes
            // the size as read, null included.
            return r.GetBoolean("straighten", false)
                ? BraretorPerspectiveTransformOperation.Straighten(corners,
                    outputSize ?? throw new BraretorImageDocumentFormatException(r.Path + " straightens, so it needs an \"outputSize\"."),
                    background, sampling)
                : new BraretorPerspectiveTransformOperation(corners, outputSize, background, sampling);
        }),
        Amount<BraretorBrightnessAdjustment>("brightness", static o => o.Amount, static v => new BraretorBrightnessAdjustment(v)),
        Amount<BraretorContrastAdjustment>("contrast", static o => o.Amount, static v => new BraretorContrastAdjustment(v)),
        Op<BraretorExposureAdjustment>("exposure", static (w, o) => w.Write("ev", o.Ev), static r => new BraretorExposureAdjustment(r.GetSingle("ev"))),
        Amount<BraretorSaturationAdjustment>("saturation", static o => o.Amount, static v => new BraretorSaturationAdjustment(v)),
        Op<BraretorHueAdjustment>("hue", static (w, o) => w.Write("degrees", o.Degrees), static r => new BraretorHueAdjustment(r.GetSingle("degrees"))),
        Amount<BraretorTemperatureAdjustment>("temperature", static o => o.Amount, static v => new BraretorTemperatureAdjustment(v)),
        Amount<BraretorTintAdjustment>("tint", static o => o.Amount, static v => new BraretorTintAdjustment(v)),
        Op<BraretorOpacityAdjustment>("opacity", static (w, o) => w.Write("opacity", o.Opacity),
            static r => new BraretorOpacityAdjustment(r.GetSingle("opacity"))),
        Amount<BraretorGrayscaleFilter>("grayscale", static o => o.Amount, static v => new BraretorGrayscaleFilter(v)),
        Amount<BraretorSepiaFilter>("sepia", static o => o.Amount, static v => new BraretorSepiaFilter(v)),
        Amount<BraretorInvertFilter>("invert", static o => o.Amount, static v => new BraretorInvertFilter(v)),
        Amount<BraretorVibranceAdjustment>("vibrance", static o => o.Amount, static v => new BraretorVibranceAdjustment(v)),
        Op<BraretorGammaAdjustment>("gamma", static (w, o) => w.Write("gamma", o.Gamma),
            static r => new BraretorGammaAdjustment(r.GetSingle("gamma"))),
        Op<BraretorLevelsAdjustment>("levels", static (w, o) => w.Write("inputBlack", o.InputBlack).Write("inputWhite", o.InputWhite)
             .Write("gamma", o.Gamma).Write("outputBlack", o.OutputBlack).Write("outputWhite", o.OutputWhite).WriteEnum("channels", o.Channels),
            static r => new BraretorLevelsAdjustment(
                r.GetSingle("inputBlack", 0), r.GetSingle("inputWhite", 1), r.GetSingle("gamma", 1),
                r.GetSingle("outputBlack", 0), r.GetSingle("outputWhite", 1),
                r.GetEnum("channels", BraretorColorChannels.Rgb))),
        Op<BraretorPosterizeFilter>("posterize", static (w, o) => w.Write("levels", o.Levels),
            static r => new BraretorPosterizeFilter(r.GetInt32("levels"))),
        Op<BraretorThresholdFilter>("threshold", static (w, o) => w.Write("level", o.Level),
            static r => new BraretorThresholdFilter(r.GetSingle("level", 0.5f))),
        Op<BraretorAdaptiveThresholdFilter>("adaptiveThreshold", static (w, o) =>
            w.Write("radius", o.Radius).Write("bias", o.Bias).WriteEnum("method", o.Method).Write("region", o.Region),
            static r => new BraretorAdaptiveThresholdFilter(r.GetSingle("radius", 16), r.GetSingle("bias", 0.2f),
                r.GetEnum("method", BraretorAdaptiveThresholdMethod.Sauvola), r.GetNullableRectangle("region"))),
        Op<BraretorColorLutAdjustment>("colorLut",
            static (w, o) => w.Write("size", o.Table.Size).Write("title", o.Table.Title)
                .Write("values", EncodeLut(o.Table)).Write("strength", o.Strength),
            static r => new BraretorColorLutAdjustment(DecodeLut(r), r.GetSingle("strength", 1))),
        Op<BraretorShadowsHighlightsAdjustment>("shadowsHighlights", static (w, o) => w.Write("shadows", o.Shadows).Write("highlights", o.Highlights),
            static r => new BraretorShadowsHighlightsAdjustment(r.GetSingle("shadows", 0), r.GetSingle("highlights", 0))),
        Op<BraretorWhitesBlacksAdjustment>("whitesBlacks", static (w, o) => w.Write("whites", o.Whites).Write("blacks", o.Blacks),
            static r => new BraretorWhitesBlacksAdjustment(r.GetSingle("whites", 0), r.GetSingle("blacks", 0))),
        Op<BraretorHslAdjustment>("hsl", static (w, o) => w.WriteObjects("bands", o.Shifts, static (b, s) =>
            b.WriteEnum("band", s.Key).Write("hue", s.Value.Hue).Write("saturation", s.Value.Saturation).Write("lightness", s.Value.Lightness)),
            static r => new BraretorHslAdjustment(r.GetObjects("bands").Select(static b => new System.Collections.Generic.KeyValuePair<BraretorHueBand, BraretorHslShift>(
                b.GetEnum("band", BraretorHueBand.Reds),
                new BraretorHslShift(b.GetSingle("hue", 0), b.GetSingle("saturation", 0), b.GetSingle("lightness", 0)))))),
        Op<BraretorWhiteBalanceAdjustment>("whiteBalance", static (w, o) => w.Write("redGain", o.RedGain).Write("greenGain", o.GreenGain).Write("blueGain", o.BlueGain),
            static r => new BraretorWhiteBalanceAdjustment(r.GetSingle("redGain", 1), r.GetSingle("greenGain", 1), r.GetSingle("blueGain", 1))),
        Op<BraretorAutoWhiteBalanceOperation>("autoWhiteBalance", static (w, o) => w.Write("strength", o.Strength),
            static r => new BraretorAutoWhiteBalanceOperation(r.GetSingle("strength", 0.8f))),
        Op<BraretorChannelMixerAdjustment>("channelMixer", static (w, o) => w
                .Write("red", new[] { o.Red.X, o.Red.Y, o.Red.Z }).Write("green", new[] { o.Green.X, o.Green.Y, o.Green.Z })
                .Write("blue", new[] { o.Blue.X, o.Blue.Y, o.Blue.Z }).Write("constant", new[] { o.Constant.X, o.Constant.Y, o.Constant.Z }),
            static r => new BraretorChannelMixerAdjustment(
                ReadVector3(r, "red", Vector3.UnitX), ReadVector3(r, "green", Vector3.UnitY),
                ReadVector3(r, "blue", Vector3.UnitZ), ReadVector3(r, "constant", Vector3.Zero))),
        Op<BraretorColorizeAdjustment>("colorize", static (w, o) => w.Write("hue", o.Hue).Write("saturation", o.Saturation).Write("lightness", o.Lightness).Write("amount", o.Amount),
            static r => new BraretorColorizeAdjustment(r.GetSingle("hue"), r.GetSingle("saturation", 0.25f), r.GetSingle("lightness", 0), r.GetSingle("amount", 1))),
        Op<BraretorGradientMapOperation>("gradientMap", static (w, o) => w.WriteObjects("stops", o.Stops, static (s, stop) => s.Write("offset", stop.Offset).Write("color", stop.Colour)).Write("amount", o.Amount),
            static r => new BraretorGradientMapOperation(r.GetObjects("stops").Select(static s => (s.GetSingle("offset"), s.GetColor("color"))).ToArray(), r.GetSingle("amount", 1))),
        Op<BraretorColorMatrixOperation>("colorMatrix", static (w, o) => w.Write("matrix", o.Matrix.ToArray()).Write("name", o.Name),
            static r => r.GetSingles("matrix") is { Length: 20 } m
                ? new BraretorColorMatrixOperation(new BraretorColorMatrix(m), r.GetString("name", null))
                : throw new BraretorImageDocumentFormatException(r.Path + ".matrix should hold twenty numbers.")),
        Op<BraretorCurveOperation>("curve", static (w, o) => w.Write("red", o.Red).Write("green", o.Green).Write("blue", o.Blue).Write("alpha", o.Alpha).Write("name", o.Name),
            static r => new BraretorCurveOperation(r.GetSingles("red"), r.GetSingles("green"), r.GetSingles("blue"), r.GetSingles("alpha"), r.GetString("name", null))),
        Op<BraretorFusedPointOperation>("fused", static (w, o) => w.Write("stages", BraretorImagePipeline.From(o.Stages)),
            static r => new BraretorFusedPointOperation(r.GetPipeline("stages").Select(s => s switch
            {
                BraretorPointOperation point => point,
                var other => throw new BraretorImageDocumentFormatException(
                    r.Path + ".stages may only hold per-pixel operations, not '" + other.Name + "'.")
            }).ToList())),
        Op<BraretorAutoLevelsOperation>("autoLevels", static (w, o) =>
                w.Write("clipFraction", o.ClipFraction).Write("perChannel", o.PerChannel).Write("strength", o.Strength),
            static r => new BraretorAutoLevelsOperation(r.GetDouble("clipFraction", 0.005), r.GetBoolean("perChannel", false),
                r.GetSingle("strength", 1))),
        Op<BraretorAutoContrastOperation>("autoContrast", static (w, o) =>
                w.Write("targetMean", o.TargetMean).Write("strength", o.Strength),
            static r => new BraretorAutoContrastOperation(r.GetSingle("targetMean", 0.5f), r.GetSingle("strength", 0.7f))),
        Op<BraretorBlurFilter>("blur", static (w, o) => w.Write("radius", o.Radius).Write("region", o.Region),
            static r => new BraretorBlurFilter(r.GetSingle("radius"), r.GetNullableRectangle("region"))),
        Op<BraretorSharpenFilter>("sharpen", static (w, o) => w.Write("amount", o.Amount).Write("radius", o.Radius).Write("threshold", o.Threshold).Write("region", o.Region),
            static r => new BraretorSharpenFilter(r.GetSingle("amount", 0.5f), r.GetSingle("radius", 1), r.GetSingle("threshold", 0), r.GetNullableRectangle("region"))),
        Op<BraretorPixelateFilter>("pixelate", static (w, o) => w.Write("blockSize", o.BlockSize).Write("region", o.Region),
            static r => new BraretorPixelateFilter(r.GetInt32("blockSize"), r.GetNullableRectangle("region"))),
        Op<BraretorNoiseFilter>("noise", static (w, o) => w.Write("amount", o.Amount).Write("monochrome", o.Monochrome).Write("seed", o.Seed).Write("region", o.Region),
            static r => new BraretorNoiseFilter(r.GetSingle("amount"), r.GetBoolean("monochrome"), r.GetInt32("seed", 0), r.GetNullableRectangle("region"))),
        Op<BraretorMotionBlurFilter>("motionBlur", static (w, o) => w.Write("distance", o.Distance).Write("angle", o.Angle).Write("region", o.Region),
            static r => new BraretorMotionBlurFilter(r.GetSingle("distance"), r.GetSingle("angle", 0), r.GetNullableRectangle("region"))),
        Op<BraretorRadialBlurFilter>("radialBlur", static (w, o) => w.Write("amount", o.Amount).WriteEnum("mode", o.Mode).Write("center", o.Center).Write("region", o.Region),
            static r => new BraretorRadialBlurFilter(r.GetSingle("amount"), r.GetEnum("mode", BraretorRadialBlurMode.Zoom),
                r.Has("center") ? r.GetPointF("center") : null, r.GetNullableRectangle("region"))),
        Op<BraretorHighPassFilter>("highPass", static (w, o) => w.Write("radius", o.Radius).Write("region", o.Region),
            static r => new BraretorHighPassFilter(r.GetSingle("radius", 3), r.GetNullableRectangle("region"))),
        Op<BraretorMedianFilter>("median", static (w, o) => w.Write("radius", o.Radius).Write("region", o.Region),
            static r => new BraretorMedianFilter(r.GetInt32("radius", 1), r.GetNullableRectangle("region"))),
        Op<BraretorConvolutionFilter>("convolution", static (w, o) =>
                w.Write("kernel", o.Kernel).Write("kernelWidth", o.KernelWidth).Write("kernelHeight", o.KernelHeight)
                 .Write("divisor", o.Divisor).Write("bias", o.Bias).Write("region", o.Region).Write("name", o.Name),
            static r => new BraretorConvolutionFilter(r.GetSingles("kernel")
                    ?? throw new BraretorImageDocumentFormatException(r.Path + " has no \"kernel\"."),
                r.GetInt32("kernelWidth"), r.GetInt32("kernelHeight"),
                r.GetSingle("divisor", 1), r.GetSingle("bias", 0), r.GetNullableRectangle("region"), r.GetString("name", null))),
        Op<BraretorVignetteFilter>("vignette", static (w, o) =>
                w.Write("amount", o.Amount).Write("radius", o.Radius).Write("softness", o.Softness).Write("color", o.Color),
            static r => new BraretorVignetteFilter(r.GetSingle("amount", 0.5f), r.GetSingle("radius", 0.75f),
                r.GetSingle("softness", 0.5f), r.GetColor("color", BraretorRgba32.Black))),
        Op<BraretorMaskedOperation>("masked", static (w, o) => w.Write("operation", o.Operation).Write("mask", o.Mask),
            static r => new BraretorMaskedOperation(
                r.GetOperation("operation") ?? throw new BraretorImageDocumentFormatException(r.Path + " has no \"operation\"."),
                RequireMask(r))),
        Op<BraretorAlphaMaskOperation>("applyMask", static (w, o) => w.Write("mask", o.Mask), static r => new BraretorAlphaMaskOperation(RequireMask(r))),
        Op<BraretorPipelineOperation>("pipeline", static (w, o) =>
        {
            w.Write("operations", o.Pipeline);
            // The name is written only when it differs from "Pipeline". When it is absent, the
            // reader passes null to the constructor.
            if (o.Name != "Pipeline") w.Write("name", o.Name);
        }, static r => new BraretorPipelineOperation(r.GetPipeline("operations"), r.GetString("name", null))),
    };

    /// <summary>
    /// Wraps the typed delegates in the object-typed form BraretorCodec takes, casting the value to
    /// T on write. A value of any other type handed to the write delegate fails that cast with
    /// InvalidCastException. Every codec made here is registered under IBraretorImageOperation.
    /// </summary>
    private static BraretorCodec Op<T>(string name, System.Action<BraretorJsonWriter, T> write, System.Func<BraretorJsonReader, T> read)
        where T : IBraretorImageOperation => new(typeof(IBraretorImageOperation), typeof(T), name,
        (w, value) => write(w, (T)value), r => read(r));

    /// <summary>
    /// Reads an optional three-number array. An absent member yields the fallback, exactly three
    /// numbers yield a vector, and any other count throws. For the channel mixer, omitting all four
    /// members gives UnitX, UnitY, UnitZ and Zero.
    /// </summary>
    private static Vector3 ReadVector3(BraretorJsonReader r, string name, Vector3 fallback)
    {
        var values = r.GetSingles(name);
        return values is null ? fallback
            : values.Length == 3 ? new Vector3(values[0], values[1], values[2])
            : throw new BraretorImageDocumentFormatException(r.Path + "." + name + " should hold three numbers.");
    }

    /// <summary>
    /// Builds the codec for an operation whose only state is one float, written as "amount" and
    /// read back with no fallback. Brightness, contrast, saturation, temperature, tint, grayscale,
    /// sepia, invert and vibrance all share this shape.
    /// </summary>
    private static BraretorCodec Amount<T>(string name, System.Func<T, float> amount, System.Func<float, T> create)
        where T : IBraretorImageOperation => Op(name,
            (w, o) => w.Write("amount", amount(o)), r => create(r.GetSingle("amount")));

    /// <summary>
    /// Shared by the "resize" codec and the resize nested in "resizeCrop", so both keep one format.
    /// </summary>
    private static void WriteResize(BraretorJsonWriter w, BraretorResizeOperation o) => w
        .Write("width", o.Width).Write("height", o.Height).WriteEnum("mode", o.Mode)
        .WriteEnum("filter", o.Filter).WriteEnum("anchor", o.Anchor).Write("background", o.Background);

    /// <summary>
    /// Width and height are each optional. Mode falls back to Fit, filter to Auto, anchor to Center
    /// and the background to default.
    /// </summary>
    private static BraretorResizeOperation ReadResize(BraretorJsonReader r) => new(r.GetNullableInt32("width"), r.GetNullableInt32("height"),
        r.GetEnum("mode", BraretorResizeMode.Fit), r.GetEnum("filter", BraretorResamplingFilter.Auto),
        r.GetEnum("anchor", BraretorAnchor.Center), r.GetColor("background", default));

    /// <summary>A red-green-blue lookup table as the base64 of its values, which is far terser than a JSON number per
    /// value.</summary>
    private static string EncodeLut(BraretorColorLookupTable table)
    {
        // Four bytes per float. A size-2 table has 2×2×2×3 = 24 values, so 96 bytes, which base64
        // turns into 128 characters.
        var bytes = new byte[table.Values.Length * sizeof(float)];
        for (var i = 0; i < table.Values.Length; i++)
        {
            // The little-endian order is fixed rather than the machine's own order, so DecodeLut
            // reads the same values back on any platform.
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * sizeof(float)), table.Values[i]);
        }
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Validates in stages before building the table: the size range, the base64 length implied by
    /// that size, the decoded byte count, and finally the checks in FromValues. Each failure
    /// becomes a format exception naming the member's path.
    /// </summary>
    private static BraretorColorLookupTable DecodeLut(BraretorJsonReader r)
    {
        var size = r.GetInt32("size");
        // Sizes outside 2 to 65 are rejected before anything else is read, which also caps the
        // payload: at 65 the table holds 65³×3 = 823,875 values.
        if (size is < 2 or > 65)
        {
            throw new BraretorImageDocumentFormatException(r.Path + ".size must be between 2 and 65.");
        }
        var encoded = r.GetString("values");
        // Three values per grid point: size 3 gives 27 points and 81 values.
        var expected = size * size * size * 3;
        // Checks the text length before decoding, using the padded base64 length for the expected
        // byte count, that is the bytes divided by 3 and rounded up, times 4. For size 3, 81
        // values are 324 bytes, (324 + 2) / 3 = 108, and 108 × 4 gives 432 characters. A string of
        // any other length is refused before a decode buffer is allocated for it.
        if (encoded.Length != (expected * sizeof(float) + 2) / 3 * 4)
        {
            throw new BraretorImageDocumentFormatException(r.Path + ".values does not hold " + expected + " values.");
        }
        byte[] bytes;
        // The decoder's FormatException is turned into the document's own exception type, so bad
        // input surfaces as one kind of error.
        try
        {
            bytes = Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            throw new BraretorImageDocumentFormatException(r.Path + ".values is not base64.");
        }
        // A string of the right length can still decode to fewer bytes, because the decoder skips
        // whitespace, so the byte count is checked a second time.
        if (bytes.Length != expected * sizeof(float))
        {
            throw new BraretorImageDocumentFormatException(r.Path + ".values does not hold " + expected + " values.");
        }
        var values = new float[expected];
        for (var i = 0; i < expected; i++)
        {
            // Reads each float at its four-byte offset, in the same little-endian order EncodeLut
            // wrote.
            values[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * sizeof(float)));
        }
        // An ArgumentException from FromValues keeps its message, with the member's path put in
        // front.
        try
        {
            return BraretorColorLookupTable.FromValues(size, values, r.GetString("title", null));
        }
        catch (ArgumentException e)
        {
            throw new BraretorImageDocumentFormatException(r.Path + ".values: " + e.Message);
        }
    }

    /// <summary>
    /// Writes the ratio as a bare [width, height] array, opening and closing it on the underlying
    /// JSON writer; a 16:9 ratio becomes [16, 9].
    /// </summary>
    private static void WriteRatio(BraretorJsonWriter w, BraretorAspectRatio ratio)
    {
        w.Json.WriteStartArray("ratio");
        w.WriteNumberValue(ratio.Width);
        w.WriteNumberValue(ratio.Height);
        w.Json.WriteEndArray();
    }

    /// <summary>
    /// Accepts only an array of exactly two elements, each read through ReadDouble. An object form
    /// such as {"width":16,"height":9}, a missing member or an array of three numbers all throw.
    /// </summary>
    private static BraretorAspectRatio ReadRatio(BraretorJsonReader r) =>
        r.Element.TryGetProperty("ratio", out var element) && element.ValueKind == JsonValueKind.Array && element.GetArrayLength() == 2
            ? new BraretorAspectRatio(BraretorJsonReader.ReadDouble(element[0]), BraretorJsonReader.ReadDouble(element[1]))
            : throw new BraretorImageDocumentFormatException(r.Path + ".ratio should be [width, height].");

    /// <summary>
    /// Used where a mask is required: both "masked" and "applyMask" reject a JSON object without
    /// "mask".
    /// </summary>
    private static BraretorMask RequireMask(BraretorJsonReader r) =>
        r.GetMask("mask") ?? throw new BraretorImageDocumentFormatException(r.Path + " has no \"mask\".");

    /// <summary>
    /// Mask codecs, registered through MaskOf, which handles inversion, feather, opacity and units
    /// the same way for every mask type. The delegates listed here deal only with each shape's own
    /// members.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<BraretorCodec> Masks() => new[]
    {
        MaskOf<BraretorRectangleMask>("rectangle", static (w, m) => w.Write("rectangle", m.Rectangle).Write("cornerRadius", m.CornerRadius),
            static r => new BraretorRectangleMask(r.GetRectangleF("rectangle")) { CornerRadius = r.GetSingle("cornerRadius", 0) }),
        MaskOf<BraretorEllipseMask>("ellipse", static (w, m) => w.Write("rectangle", m.Rectangle),
            static r => new BraretorEllipseMask(r.GetRectangleF("rectangle"))),
        MaskOf<BraretorPolygonMask>("polygon", static (w, m) => w.Write("points", m.Points).WriteEnum("rule", m.Rule),
            static r => new BraretorPolygonMask(r.GetPoints("points")) { Rule = r.GetEnum("rule", BraretorFillRule.NonZero) }),
        MaskOf<BraretorPathMask>("path", static (w, m) =>
        {
            // Each contour becomes its own flat array of numbers, x then y, so a triangle is
            // written as [0,0, 10,0, 10,10]; ReadPath splits it back into pairs.
            w.Json.WriteStartArray("contours");
            foreach (var contour in m.Path.Contours)
            {
                w.Json.WriteStartArray();
                foreach (var point in contour) { w.WriteNumberValue(point.X); w.WriteNumberValue(point.Y); }
                w.Json.WriteEndArray();
            }
            w.Json.WriteEndArray();
            // The closed flags go in a separate array parallel to the contours, one boolean per
            // contour in the same order.
            w.Json.WriteStartArray("closed");
            foreach (var closed in m.Path.Closed) { w.Json.WriteBooleanValue(closed); }
            w.Json.WriteEndArray();
            w.WriteEnum("rule", m.Rule);
        }, static r => new BraretorPathMask(ReadPath(r)) { Rule = r.GetEnum("rule", BraretorFillRule.NonZero) }),
        MaskOf<BraretorBrushMask>("brush", static (w, m) => w.WriteObjects("strokes", m.Strokes, static (s, stroke) =>
            s.Write("points", stroke.Points).Write("width", stroke.Width).Write("opacity", stroke.Opacity).Write("erase", stroke.Erase)),
            static r => new BraretorBrushMask(r.GetObjects("strokes").Select(static s => new BraretorBrushStroke(s.GetPoints("points"), s.GetSingle("width"))
            {
                Opacity = s.GetSingle("opacity", 1),
                Erase = s.GetBoolean("erase")
            }).ToList())),
        MaskOf<BraretorLinearGradientMask>("linearGradient", static (w, m) => w.Write("start", m.Start).Write("end", m.End),
            static r => new BraretorLinearGradientMask(r.GetVector2("start"), r.GetVector2("end"))),
        MaskOf<BraretorRadialGradientMask>("radialGradient", static (w, m) => w.Write("center", m.Center).Write("radiusX", m.RadiusX)
             .Write("radiusY", m.RadiusY).Write("hardness", m.Hardness).Write("rotation", m.Rotation),
            static r => new BraretorRadialGradientMask(r.GetVector2("center"), r.GetSingle("radiusX"), r.GetSingle("radiusY"))
            { Hardness = r.GetSingle("hardness", 0.5f), Rotation = r.GetSingle("rotation", 0) }),
        MaskOf<BraretorLuminanceRangeMask>("luminanceRange", static (w, m) => w.Write("low", m.Low).Write("high", m.High).Write("softness", m.Softness),
            static r => new BraretorLuminanceRangeMask(r.GetSingle("low"), r.GetSingle("high")) { Softness = r.GetSingle("softness", 0.1f) }),
        MaskOf<BraretorColorRangeMask>("colorRange", static (w, m) => w.Write("color", m.Color).Write("tolerance", m.Tolerance).Write("softness", m.Softness),
            static r => new BraretorColorRangeMask(r.GetColor("color")) { Tolerance = r.GetSingle("tolerance", 0.15f), Softness = r.GetSingle("softness", 0.1f) }),
        MaskOf<BraretorBitmapMask>("bitmap", static (w, m) => w.WriteImage("image", m.Image).WriteEnum("channel", m.Channel),
            static r => new BraretorBitmapMask(r.GetImage("image")) { Channel = r.GetEnum("channel", BraretorMaskChannel.Alpha) }),
        MaskOf<BraretorCombinedMask>("combined", static (w, m) => w.Write("first", m.First).Write("second", m.Second).WriteEnum("mode", m.Mode), ReadCombined),
        MaskOf<BraretorFloodMask>("flood", static (w, m) => w.Write("seeds", m.Seeds).Write("tolerance", m.Tolerance)
             .Write("softness", m.Softness).Write("contiguous", m.Contiguous),
            static r => new BraretorFloodMask(r.GetPoints("seeds"))
            { Tolerance = r.GetSingle("tolerance", 0.12f), Softness = r.GetSingle("softness", 0.04f), Contiguous = r.GetBoolean("contiguous", true) }),
        MaskOf<BraretorMorphedMask>("morphed", static (w, m) => w.Write("source", m.Source).WriteEnum("morphology", m.Morphology).Write("distance", m.Distance), ReadMorphed),
    };

    /// <summary>
    /// Reads a morphed mask and refuses one whose drawing would hold more than 8 masks at once.
    /// </summary>
    private static BraretorMorphedMask ReadMorphed(BraretorJsonReader r)
    {
        // A missing "source" throws; the morphology falls back to Expand, and the distance has no
        // fallback.
        var mask = new BraretorMorphedMask(r.GetMask("source") ?? throw new BraretorImageDocumentFormatException(r.Path + " has no \"source\"."),
            r.GetEnum("morphology", BraretorMaskMorphology.Expand), r.GetSingle("distance"));
        // Feather is read straight from the JSON because MaskOf sets Feather on the result only
        // after this method returns, so the mask's own count cannot include it yet. A feather of
        // 0.05 or more adds one. For example, MasksHeld of 8 with feather 0.1 gives 9 and is
        // rejected, while the same mask with feather 0.01 gives 8 and passes.
        var held = mask.MasksHeld() + (r.GetSingle("feather", 0) >= 0.05f ? 1 : 0);
        return held <= 8 ? mask
            : throw new BraretorImageDocumentFormatException($"{r.Path} nests its masks too deeply: drawing it would hold more than 8 masks at once.");
    }

    /// <summary>
    /// Both operands are required and each throws when missing; the mode falls back to Union.
    /// </summary>
    private static BraretorCombinedMask ReadCombined(BraretorJsonReader r)
    {
        var mask = new BraretorCombinedMask(r.GetMask("first") ?? throw new BraretorImageDocumentFormatException(r.Path + " has no \"first\"."),
            r.GetMask("second") ?? throw new BraretorImageDocumentFormatException(r.Path + " has no \"second\"."),
            r.GetEnum("mode", BraretorMaskCombineMode.Union));
        // The same count as in ReadMorphed, for the same reason: the feather that MaskOf applies
        // afterwards has to be counted now.
        var held = mask.MasksHeld() + (r.GetSingle("feather", 0) >= 0.05f ? 1 : 0);
        return held <= 8 ? mask
            : throw new BraretorImageDocumentFormatException($"{r.Path} nests its masks too deeply: drawing it would hold more than 8 masks at once. Combine them a step at a time, a.Union(b).Union(c), rather than inside one another.");
    }

    /// <summary>
    /// Wraps a mask type's own delegates with the members every mask shares, and registers the
    /// codec under BraretorMask.
    /// </summary>
    private static BraretorCodec MaskOf<T>(string name, System.Action<BraretorJsonWriter, T> write, System.Func<BraretorJsonReader, T> read)
        where T : BraretorMask => new(typeof(BraretorMask), typeof(T), name,
        (w, value) =>
        {
            // The shared members are written only when they differ from the values the reader
            // falls back to, so a plain mask carries none of them and still reads back the same.
            var mask = (BraretorMask)value;
            if (mask.Inverted) w.Write("inverted", true);
            if (mask.Feather != 0) w.Write("feather", mask.Feather);
            if (mask.Opacity != 1) w.Write("opacity", mask.Opacity);
            if (mask.Units != BraretorMaskUnits.Pixels) w.WriteEnum("units", mask.Units);
            // The shape's own members follow the shared ones in the same JSON object.
            write(w, (T)value);
        },
        r =>
        {
            // The read delegate's mask is copied with a record `with` before the shared members
            // are set, so they go onto a new instance. `with` keeps the runtime type, which is why
            // the cast back to T holds.
            var mask = (T)((BraretorMask)read(r) with { });
            // Each fallback here mirrors a skip in the writer above: not inverted, feather 0,
            // opacity 1, Pixels units.
            mask.Inverted = r.GetBoolean("inverted");
            mask.Feather = r.GetSingle("feather", 0);
            mask.Opacity = r.GetSingle("opacity", 1);
            mask.Units = r.GetEnum("units", BraretorMaskUnits.Pixels);
            return mask;
        });

    /// <summary>A path as arrays of <c>x</c>, <c>y</c> pairs, one array per subpath, with whether each subpath is closed
    /// listed separately.</summary>
    private static BraretorVectorPath ReadPath(BraretorJsonReader r)
    {
        var contours = new System.Collections.Generic.List<Vector2[]>();
        // A missing or non-array "contours" gives a path with no contours rather than an error.
        if (r.Element.TryGetProperty("contours", out var element) && element.ValueKind == JsonValueKind.Array)
        {
            foreach (var contour in element.EnumerateArray())
            {
                // An odd count cannot be split into x, y pairs and throws. An empty array passes
                // and yields a contour with no points.
                if (contour.ValueKind != JsonValueKind.Array || contour.GetArrayLength() % 2 != 0)
                    throw new BraretorImageDocumentFormatException(r.Path + ".contours should hold arrays of x, y pairs.");
                // For example, [0,0, 10,0, 10,10] holds 6 numbers and becomes 3 points: (0,0),
                // (10,0) and (10,10).
                var points = new Vector2[contour.GetArrayLength() / 2];
                for (var i = 0; i < points.Length; i++)
                    points[i] = new Vector2(BraretorJsonReader.ReadSingle(contour[2 * i]), BraretorJsonReader.ReadSingle(contour[2 * i + 1]));
                contours.Add(points);
            }
        }
        // The flags are sized to the contours, not to the "closed" array. Missing flags leave
        // contours open, extra flags are ignored, and any value other than JSON true, such as 1 or
        // "true", counts as open.
        var closed = new bool[contours.Count];
        if (r.Element.TryGetProperty("closed", out var flags) && flags.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var flag in flags.EnumerateArray())
            {
                if (i < closed.Length) closed[i++] = flag.ValueKind == JsonValueKind.True;
            }
        }
        return new BraretorVectorPath(contours, closed);
    }

    /// <summary>
    /// Layer codecs, registered through LayerOf, which handles id, name, blend mode, opacity, mask,
    /// visibility, locking and clipping for every layer type.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<BraretorCodec> Layers() => new[]
    {
        LayerOf<BraretorImageLayer>("image", static (w, l) => w.WriteImage("image", l.Image)
            .Write("bounds", l.Bounds).Write("rotation", l.Rotation).Write("pipeline", l.Pipeline).WriteEnum("filter", l.Filter),
            static r => new BraretorImageLayer
            {
                Image = r.GetImage("image"),
                Bounds = r.GetRectangleF("bounds"),
                Rotation = r.GetSingle("rotation", 0),
                Pipeline = r.GetPipeline("pipeline"),
                Filter = r.GetEnum("filter", BraretorResamplingFilter.Auto)
            }),
        LayerOf<BraretorFillLayer>("fill", static (w, l) => w.Write("color", l.Color), static r => new BraretorFillLayer(r.GetColor("color"))),
        LayerOf<BraretorAdjustmentLayer>("adjustment", static (w, l) => w.Write("pipeline", l.Pipeline),
            static r => new BraretorAdjustmentLayer(r.GetPipeline("pipeline"))),
        LayerOf<BraretorPaintLayer>("paint", static (w, l) => w.WriteObjects("strokes", l.Strokes, static (s, stroke) =>
        {
            // Pressures are written only when the stroke has them, so a stroke without pressure
            // data leaves the member out entirely.
            s.Write("points", stroke.Points).Write("size", stroke.Size).Write("color", stroke.Color);
            if (stroke.Pressures is { } pressures) s.Write("pressures", pressures);
            s.Write("opacity", stroke.Opacity).Write("hardness", stroke.Hardness).Write("erase", stroke.Erase)
             .Write("pressureAffectsSize", stroke.PressureAffectsSize).Write("pressureAffectsOpacity", stroke.PressureAffectsOpacity);
        }), static r => new BraretorPaintLayer(r.GetObjects("strokes").Select(static s =>
        {
            // When pressures are present there must be one per point: a stroke of 3 points with 2
            // pressures throws.
            var points = s.GetPoints("points");
            var pressures = s.GetSingles("pressures");
            if (pressures is not null && pressures.Length != points.Length)
                throw new BraretorImageDocumentFormatException($"{s.Path}.pressures has {pressures.Length} values for {points.Length} points.");
            // Color falls back to black, opacity to 1, hardness to 0.8 and PressureAffectsSize to
            // true; the size is read with no fallback.
            return new BraretorPaintStroke(points, s.GetSingle("size"), s.GetColor("color", BraretorRgba32.Black))
            {
                Pressures = pressures,
                Opacity = s.GetSingle("opacity", 1),
                Hardness = s.GetSingle("hardness", 0.8f),
                Erase = s.GetBoolean("erase"),
                PressureAffectsSize = s.GetBoolean("pressureAffectsSize", true),
                PressureAffectsOpacity = s.GetBoolean("pressureAffectsOpacity")
            };
        }).ToList())),
        LayerOf<BraretorGroupLayer>("group", static (w, l) => { w.Write("layers", l.Layers); if (l.Isolated) w.Write("isolated", true); },
            static r => new BraretorGroupLayer(r.GetArray<BraretorLayer>("layers")) { Isolated = r.GetBoolean("isolated") }),
    };

    /// <summary>
    /// Wraps a layer type's own delegates with the members every layer shares, and registers the
    /// codec under BraretorLayer.
    /// </summary>
    private static BraretorCodec LayerOf<T>(string name, System.Action<BraretorJsonWriter, T> write, System.Func<BraretorJsonReader, T> read)
        where T : BraretorLayer => new(typeof(BraretorLayer), typeof(T), name,
        (w, value) =>
        {
            var layer = (BraretorLayer)value;
            // The id is always written. The members below appear only when they differ from the
            // reader's fallbacks.
            w.Write("id", layer.Id);
            if (layer.Name is not null) w.Write("name", layer.Name);
            if (layer.BlendMode != BraretorBlendMode.SourceOver) w.WriteEnum("blendMode", layer.BlendMode);
            if (layer.Opacity != 1) w.Write("opacity", layer.Opacity);
            // The references are optional members like the rest above, so a document that declared none writes none.
            if (layer.Mask is not null) w.Write("mask", layer.Mask);
            if (!layer.IsVisible) w.Write("isVisible", false);
            if (layer.IsLocked) w.Write("isLocked", true);
            if (layer.ClipToLayerBelow) w.Write("clipToLayerBelow", true);
            write(w, (T)value);
        },
        r =>
        {
            // The read delegate builds the layer first. Its id serves as the fallback, so a JSON
            // object without "id" keeps whatever id that new layer already has.
            var layer = read(r);
            // Copied with a record `with` before the shared members are set, as for masks; the
            // runtime type survives the copy, so the cast to T holds.
            var copy = (T)((BraretorLayer)layer with { });
            copy.Id = r.GetGuid("id", layer.Id);
            // Name, blend mode, opacity, mask, visibility, lock and clipping are all reset from
            // the JSON here, so any value the type's own reader gave them is replaced.
            copy.Name = r.GetString("name", null);
            copy.BlendMode = r.GetEnum("blendMode", BraretorBlendMode.SourceOver);
            copy.Opacity = r.GetSingle("opacity", 1);
            // A missing "mask" reads as null, matching the writer, which leaves the member out
            // when there is no mask.
            copy.Mask = r.GetMask("mask");
            copy.IsVisible = r.GetBoolean("isVisible", true);
            copy.IsLocked = r.GetBoolean("isLocked");
            copy.ClipToLayerBelow = r.GetBoolean("clipToLayerBelow");
            return copy;
        });

    /// <summary>
    /// Annotation codecs, registered through AnnotationOf. Some readers build the annotation first
    /// and then fill the rest with `with`, so their style, text style and color fallbacks come from
    /// that new annotation's initial values. The others fall back to BraretorShapeStyle.Default or
    /// a new BraretorTextStyle.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<BraretorCodec> Annotations() => new[]
    {
        AnnotationOf<BraretorRectangleAnnotation>("rectangle", static (w, a) => { w.Write("rectangle", a.Rectangle).Write("cornerRadius", a.CornerRadius); WriteShape(w, a.Style); },
            static r => new BraretorRectangleAnnotation { Rectangle = r.GetRectangleF("rectangle"), CornerRadius = r.GetSingle("cornerRadius", 0), Style = ReadShape(r, BraretorShapeStyle.Default) }),
        AnnotationOf<BraretorEllipseAnnotation>("ellipse", static (w, a) => { w.Write("rectangle", a.Rectangle); WriteShape(w, a.Style); },
            static r => new BraretorEllipseAnnotation { Rectangle = r.GetRectangleF("rectangle"), Style = ReadShape(r, BraretorShapeStyle.Default) }),
        AnnotationOf<BraretorLineAnnotation>("line", static (w, a) => { w.Write("start", a.Start).Write("end", a.End); WriteShape(w, a.Style); },
            static r => new BraretorLineAnnotation { Start = r.GetVector2("start"), End = r.GetVector2("end"), Style = ReadShape(r, BraretorShapeStyle.Default) }),
        AnnotationOf<BraretorArrowAnnotation>("arrow", static (w, a) =>
        {
            // The head length and width factors are always written; on read they fall back to 4
            // and 3.
            w.Write("start", a.Start).Write("end", a.End).Write("headLengthFactor", a.HeadLengthFactor).Write("headWidthFactor", a.HeadWidthFactor);
            WriteShape(w, a.Style);
        }, static r => new BraretorArrowAnnotation { Start = r.GetVector2("start"), End = r.GetVector2("end"),
            HeadLengthFactor = r.GetSingle("headLengthFactor", 4), HeadWidthFactor = r.GetSingle("headWidthFactor", 3), Style = ReadShape(r, BraretorShapeStyle.Default) }),
        AnnotationOf<BraretorFreehandAnnotation>("freehand", static (w, a) => { w.Write("points", a.Points).Write("closed", a.Closed); WriteShape(w, a.Style); },
            static r => new BraretorFreehandAnnotation { Points = r.GetPoints("points") } is var annotation
                ? annotation with { Closed = r.GetBoolean("closed"), Style = ReadShape(r, annotation.Style) } : default!),
        AnnotationOf<BraretorPolygonAnnotation>("polygon", static (w, a) => { w.Write("points", a.Points).Write("closed", a.Closed); WriteShape(w, a.Style); },
            static r => new BraretorPolygonAnnotation { Points = r.GetPoints("points"), Closed = r.GetBoolean("closed", true), Style = ReadShape(r, BraretorShapeStyle.Default) }),
        AnnotationOf<BraretorTextAnnotation>("text",
            static (w, a) =>
            {
                // The background color is read back through GetNullableColor. Padding and corner
                // radius fall back to 6 and 4.
                w.Write("text", a.Text).Write("position", a.Position)
                 .Write("backgroundColor", a.BackgroundColor).Write("backgroundPadding", a.BackgroundPadding)
                 .Write("backgroundCornerRadius", a.BackgroundCornerRadius);
                // The measured size is written only when known; on read it goes through
                // GetNullableSizeF.
                if (a.MeasuredSize is { } size) w.Write("measuredSize", size);
                WriteText(w, "style", a.Style);
            },
            static r => new BraretorTextAnnotation
            {
                Text = r.GetString("text"), Position = r.GetVector2("position"),
                BackgroundColor = r.GetNullableColor("backgroundColor"),
                BackgroundPadding = r.GetSingle("backgroundPadding", 6), BackgroundCornerRadius = r.GetSingle("backgroundCornerRadius", 4),
                MeasuredSize = r.GetNullableSizeF("measuredSize"), Style = ReadText(r, "style", new BraretorTextStyle())
            }),
        AnnotationOf<BraretorHighlightAnnotation>("highlight",
            static (w, a) => w.Write("rectangle", a.Rectangle).Write("color", a.Color),
            static r => new BraretorHighlightAnnotation { Rectangle = r.GetRectangleF("rectangle"), Color = r.GetColor("color", new BraretorRgba32(255, 235, 59, 110)) }),
        AnnotationOf<BraretorRedactionAnnotation>("redaction",
            static (w, a) => w.Write("rectangle", a.Rectangle).WriteEnum("mode", a.Mode).Write("color", a.Color).Write("strength", a.Strength),
            static r => new BraretorRedactionAnnotation { Rectangle = r.GetRectangleF("rectangle"), Mode = r.GetEnum("mode", BraretorRedactionMode.Solid),
                Color = r.GetColor("color", BraretorRgba32.Black), Strength = r.GetSingle("strength", 12) }),
        AnnotationOf<BraretorCalloutAnnotation>("callout", static (w, a) =>
        {
            // On read, the text falls back to empty, with a second ?? so that a null from
            // GetString also becomes an empty string.
            w.Write("bubble", a.Bubble).Write("target", a.Target).Write("text", a.Text).Write("cornerRadius", a.CornerRadius);
            // A callout writes two style objects side by side: the text style under "textStyle"
            // and the shape style under "style".
            WriteText(w, "textStyle", a.TextStyle);
            WriteShape(w, a.Style);
        }, static r => new BraretorCalloutAnnotation { Bubble = r.GetRectangleF("bubble"), Target = r.GetVector2("target") } is var annotation
            ? annotation with { Text = r.GetString("text", string.Empty) ?? string.Empty, CornerRadius = r.GetSingle("cornerRadius", 6), TextStyle = ReadText(r, "textStyle", annotation.TextStyle), Style = ReadShape(r, annotation.Style) } : default!),
        AnnotationOf<BraretorStepAnnotation>("step", static (w, a) =>
        {
            // On read, the step's colors and text style fall back to the values a new
            // BraretorStepAnnotation starts with, because the reader builds one first and then
            // applies `with`; the radius falls back to 18.
            w.Write("center", a.Center).Write("number", a.Number).Write("radius", a.Radius)
             .Write("backgroundColor", a.BackgroundColor).Write("foregroundColor", a.ForegroundColor);
            WriteText(w, "textStyle", a.TextStyle);
        }, static r => new BraretorStepAnnotation { Center = r.GetVector2("center"), Number = r.GetInt32("number") } is var annotation
            ? annotation with { Radius = r.GetSingle("radius", 18), BackgroundColor = r.GetColor("backgroundColor", annotation.BackgroundColor),
                ForegroundColor = r.GetColor("foregroundColor", annotation.ForegroundColor), TextStyle = ReadText(r, "textStyle", annotation.TextStyle) } : default!),
        AnnotationOf<BraretorImageAnnotation>("image", static (w, a) => w.WriteImage("image", a.Image).Write("rectangle", a.Rectangle),
            static r => new BraretorImageAnnotation { Image = r.GetImage("image"), Rectangle = r.GetRectangleF("rectangle") }),
    };

    /// <summary>
    /// Wraps an annotation type's own delegates with the members every annotation shares, and
    /// registers the codec under BraretorAnnotation.
    /// </summary>
    private static BraretorCodec AnnotationOf<T>(string name, System.Action<BraretorJsonWriter, T> write, System.Func<BraretorJsonReader, T> read)
        where T : BraretorAnnotation => new(typeof(BraretorAnnotation), typeof(T), name,
        (w, value) =>
        {
            var annotation = (BraretorAnnotation)value;
            // As with layers, the id is always written and the other shared members only when they
            // differ from the reader's fallbacks: z-index 0, rotation 0, opacity 1, visible,
            // unlocked, no tag.
            w.Write("id", annotation.Id);
            if (annotation.ZIndex != 0) w.Write("zIndex", annotation.ZIndex);
            if (annotation.Rotation != 0) w.Write("rotation", annotation.Rotation);
            if (annotation.Opacity != 1) w.Write("opacity", annotation.Opacity);
            if (!annotation.IsVisible) w.Write("isVisible", false);
            if (annotation.IsLocked) w.Write("isLocked", true);
            if (annotation.Tag is not null) w.Write("tag", annotation.Tag);
            write(w, (T)value);
        },
        r =>
        {
            var annotation = read(r);
            // Copied with a record `with` so the shared members are set on a new instance of the
            // same runtime type.
            var copy = (T)((BraretorAnnotation)annotation with { });
            // The id falls back to the one the new annotation already carries.
            copy.Id = r.GetGuid("id", annotation.Id);
            copy.ZIndex = r.GetInt32("zIndex", 0);
            copy.Rotation = r.GetSingle("rotation", 0);
            copy.Opacity = r.GetSingle("opacity", 1);
            copy.IsVisible = r.GetBoolean("isVisible", true);
            copy.IsLocked = r.GetBoolean("isLocked");
            copy.Tag = r.GetString("tag", null);
            return copy;
        });

    /// <summary>
    /// Writes a stroke style as a nested object. Width, cap, join and miter limit are always
    /// written; the dash members are written only when a dash pattern exists.
    /// </summary>
    private static void WriteStroke(BraretorJsonWriter w, string name, BraretorStrokeStyle stroke) => w.WriteObject(name, s =>
    {
        s.Write("width", stroke.Width).WriteEnum("cap", stroke.Cap).WriteEnum("join", stroke.Join).Write("miterLimit", stroke.MiterLimit);
        // The dash offset is written only together with a pattern, so a stroke without dashes
        // leaves out both.
        if (stroke.DashPattern is { } dashes) s.Write("dashPattern", dashes).Write("dashOffset", stroke.DashOffset);
    });

    /// <summary>
    /// A missing stroke object yields the fallback whole. A present one takes each missing member
    /// from the fallback, with two exceptions: the dash pattern is taken only from the JSON, and
    /// the dash offset falls back to 0 rather than to the fallback's offset.
    /// </summary>
    private static BraretorStrokeStyle ReadStroke(BraretorJsonReader r, string name, BraretorStrokeStyle fallback)
    {
        var stroke = r.GetObject(name);
        return stroke is null ? fallback : new BraretorStrokeStyle
        {
            Width = stroke.GetSingle("width", fallback.Width),
            Cap = stroke.GetEnum("cap", fallback.Cap),
            Join = stroke.GetEnum("join", fallback.Join),
            MiterLimit = stroke.GetSingle("miterLimit", fallback.MiterLimit),
            DashPattern = stroke.GetSingles("dashPattern"),
            DashOffset = stroke.GetSingle("dashOffset", 0)
        };
    }

    /// <summary>
    /// Shape styles always go under "style", which is why ReadShape takes no member name.
    /// </summary>
    private static void WriteShape(BraretorJsonWriter w, BraretorShapeStyle style) => w.WriteObject("style", s =>
    {
        s.Write("strokeColor", style.StrokeColor).Write("fillColor", style.FillColor);
        WriteStroke(s, "stroke", style.Stroke);
    });

    /// <summary>
    /// Colors fall back to the fallback style's colors and the nested stroke to the fallback's
    /// stroke, so a "style" object holding only "fillColor" changes only the fill.
    /// </summary>
    private static BraretorShapeStyle ReadShape(BraretorJsonReader r, BraretorShapeStyle fallback)
    {
        var style = r.GetObject("style");
        return style is null ? fallback : new BraretorShapeStyle
        {
            StrokeColor = style.GetNullableColor("strokeColor", fallback.StrokeColor),
            FillColor = style.GetNullableColor("fillColor", fallback.FillColor),
            Stroke = ReadStroke(style, "stroke", fallback.Stroke)
        };
    }

    /// <summary>
    /// Text styles are written under a member name the caller chooses; a callout needs "textStyle"
    /// next to its shape "style" in one object.
    /// </summary>
    private static void WriteText(BraretorJsonWriter w, string name, BraretorTextStyle style) => w.WriteObject(name, s =>
    {
        s.Write("fontFamily", style.FontFamily).Write("fontSize", style.FontSize).Write("bold", style.Bold).Write("italic", style.Italic)
         .Write("fillColor", style.FillColor).Write("strokeColor", style.StrokeColor)
         .WriteEnum("alignment", style.Alignment).WriteEnum("baseline", style.Baseline)
         .Write("lineHeight", style.LineHeight).Write("letterSpacing", style.LetterSpacing).Write("maxWidth", style.MaxWidth);
        WriteStroke(s, "stroke", style.Stroke);
    });

    /// <summary>
    /// As with ReadShape, a missing object returns the fallback and each missing member comes from
    /// it. MaxWidth is the exception: it is read through GetNullableSingle without the fallback's
    /// width. The font family is guarded twice, so a JSON null also keeps the fallback family.
    /// </summary>
    private static BraretorTextStyle ReadText(BraretorJsonReader r, string name, BraretorTextStyle fallback)
    {
        var style = r.GetObject(name);
        return style is null ? fallback : new BraretorTextStyle
        {
            FontFamily = style.GetString("fontFamily", fallback.FontFamily) ?? fallback.FontFamily,
            FontSize = style.GetSingle("fontSize", fallback.FontSize),
            Bold = style.GetBoolean("bold", fallback.Bold),
            Italic = style.GetBoolean("italic", fallback.Italic),
            FillColor = style.GetNullableColor("fillColor", fallback.FillColor),
            StrokeColor = style.GetNullableColor("strokeColor", fallback.StrokeColor),
            Alignment = style.GetEnum("alignment", fallback.Alignment),
            Baseline = style.GetEnum("baseline", fallback.Baseline),
            LineHeight = style.GetSingle("lineHeight", fallback.LineHeight),
            LetterSpacing = style.GetSingle("letterSpacing", fallback.LetterSpacing),
            MaxWidth = style.GetNullableSingle("maxWidth"),
            Stroke = ReadStroke(style, "stroke", fallback.Stroke)
        };
    }
}
