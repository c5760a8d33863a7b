/*
 * Holds every piece of text the editor interface shows as an init-only property with an English
 * default, plus a few virtual methods that build text from values. Default is one shared instance.
 * Because the properties are init-only, a translation is made either as a copy through a
 * with-expression or as a derived record. FormatKind maps kind names onto the same properties, so
 * replacing a property also renames the matching kind. The number formatters use the invariant
 * culture, while the enum formatters split English-style names into words.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Bit.Braretor.Blazor;

/// <summary>
/// The editor's interface text (toolbar, panel, canvas, drop zone and messages). <see cref="Default"/>
/// is English; another language is a copy with its values replaced (<c>Default with { Undo = "…" }</c>)
/// or a derived record overriding the Format methods.
/// </summary>
public partial record BraretorEditorStrings
{
    /// <summary>
    /// One shared instance; its values can't be changed after initialisation, so a with-expression
    /// gives a separate copy and leaves this one as it is.
    /// </summary>
    public static BraretorEditorStrings Default { get; } = new();

    /// <summary>
    /// Properties are in alphabetical order, and each can be replaced on its own.
    /// </summary>
    public string AddImageLayer { get; init; } = "Add image layer";
    public string AddPaintLayer { get; init; } = "Add paint layer";
    public string Adjust { get; init; } = "Adjust";
    public string Anchor { get; init; } = "Anchor";
    public string Angle { get; init; } = "Angle";
    public string Annotations { get; init; } = "Annotations";
    public string Apply { get; init; } = "Apply";
    public string ApplyCrop { get; init; } = "Apply crop";
    /// <summary>
    /// Each colour band name (Aquas, Blues, Greens, Magentas, Oranges, Purples, Reds, Yellows) is a
    /// separate property.
    /// </summary>
    public string Aquas { get; init; } = "Aquas";
    public string Arrow { get; init; } = "Arrow";
    /// <summary>
    /// The property is called Auto, but its text is the full word "Automatic".
    /// </summary>
    public string Auto { get; init; } = "Automatic";
    public string AutoLevels { get; init; } = "Auto levels";
    public string AutoWhiteBalance { get; init; } = "Auto white balance";
    public string Background { get; init; } = "Background";
    public string Band { get; init; } = "Colour band";
    public string BlackAndWhite { get; init; } = "Black & white";
    public string Blacks { get; init; } = "Blacks";
    public string BlendGroupAsOne { get; init; } = "Blend group as one";
    public string BlendMode { get; init; } = "Blend mode";
    public string Blues { get; init; } = "Blues";
    public string Blur { get; init; } = "Blur";
    public string Brightness { get; init; } = "Brightness";
    public string BringToFront { get; init; } = "Bring to front";
    public string Brush { get; init; } = "Brush";
    public string BrushSize { get; init; } = "Brush size";
    /// <summary>
    /// Cancel and CancelCrop share the same English text but are separate properties, so a
    /// translation can word them differently.
    /// </summary>
    public string Cancel { get; init; } = "Cancel";
    public string CancelCrop { get; init; } = "Cancel";
    public string CanvasLabel { get; init; } = "Image canvas";
    public string CanvasSize { get; init; } = "Canvas size";
    public string ClearSelection { get; init; } = "Clear selection";
    public string ClipToLayerBelow { get; init; } = "Clip to layer below";
    public string ColorMixer { get; init; } = "Colour mixer";
    public string Compare { get; init; } = "Compare with original";
    public string Contrast { get; init; } = "Contrast";
    public string CopyToClipboard { get; init; } = "Copy to clipboard";
    public string CopyToLayer { get; init; } = "Copy to layer";
    public string Crop { get; init; } = "Crop";
    public string CropToSelection { get; init; } = "Crop to selection";
    public string Dashed { get; init; } = "Dashed";
    public string Delete { get; init; } = "Delete";
    public string Deselect { get; init; } = "Deselect";
    public string Document { get; init; } = "Document";
    public string Download { get; init; } = "Download";
    /// <summary>
    /// Besides its own use, Draw is what FormatKind shows for the "Freehand" kind.
    /// </summary>
    public string Draw { get; init; } = "Draw";
    public string DropImageHere { get; init; } = "Drop an image here or click to choose one";
    public string Duotone { get; init; } = "Duotone";
    public string Duplicate { get; init; } = "Duplicate";
    public string EditorLabel { get; init; } = "Image editor";
    public string Ellipse { get; init; } = "Ellipse";
    public string Eraser { get; init; } = "Eraser";
    public string Export { get; init; } = "Export";
    /// <summary>
    /// Message properties such as this one are full sentences ending in a full stop, unlike the
    /// short labels around them.
    /// </summary>
    public string ExportFailed { get; init; } = "The image could not be exported.";
    public string Exposure { get; init; } = "Exposure";
    public string Eyedropper { get; init; } = "Eyedropper";
    public string Fill { get; init; } = "Fill";
    public string FillColor { get; init; } = "Fill colour";
    public string FillSelection { get; init; } = "Fill selection";
    public string Filled { get; init; } = "Filled";
    public string Filters { get; init; } = "Filters";
    public string FlipHorizontal { get; init; } = "Flip horizontally";
    public string FlipVertical { get; init; } = "Flip vertically";
    public string FontSize { get; init; } = "Font size";
    public string Format { get; init; } = "Format";
    public string Grayscale { get; init; } = "Grayscale";
    public string Greens { get; init; } = "Greens";
    public string Group { get; init; } = "Group";
    public string GroupTooDeep { get; init; } = "Groups cannot be nested that deep.";
    public string GroupWithLayerBelow { get; init; } = "Group with layer below";
    public string Hardness { get; init; } = "Hardness";
    public string Height { get; init; } = "Height";
    public string Hide { get; init; } = "Hide";
    public string Highlight { get; init; } = "Highlight";
    public string Highlights { get; init; } = "Highlights";
    public string Histogram { get; init; } = "Histogram";
    public string History { get; init; } = "History";
    public string Hue { get; init; } = "Hue";
    public string ImageTooLarge { get; init; } = "The image is too large to open.";
    public string Invert { get; init; } = "Invert";
    public string InvertSelection { get; init; } = "Invert selection";
    /// <summary>
    /// KeepMetadata and RemoveMetadata hold only "Keep all" and "Remove all"; the word "metadata"
    /// isn't part of their text.
    /// </summary>
    public string KeepMetadata { get; init; } = "Keep all";
    public string KeepProportions { get; init; } = "Keep proportions";
    /// <summary>
    /// The whole shortcut list is one string, so a translation replaces it as a single unit.
    /// </summary>
    public string KeyboardHint { get; init; } = "Drag to use the selected tool. Ctrl+Z undoes, Ctrl+Shift+Z redoes, + and - zoom, Ctrl+0 fits the image, arrow keys move the selected annotation, Delete removes it and Escape cancels.";
    public string Lasso { get; init; } = "Lasso";
    public string Layers { get; init; } = "Layers";
    public string Lightness { get; init; } = "Lightness";
    public string Line { get; init; } = "Line";
    public string LoadFailed { get; init; } = "The image could not be opened.";
    public string Lock { get; init; } = "Lock";
    public string Magentas { get; init; } = "Magentas";
    public string MagicEraser { get; init; } = "Magic eraser";
    public string MagicWand { get; init; } = "Magic wand";
    public string Metadata { get; init; } = "Metadata";
    public string MotionBlur { get; init; } = "Motion blur";
    public string MoveDown { get; init; } = "Move down";
    public string MoveIntoGroupBelow { get; init; } = "Move into group below";
    public string MoveOutOfGroup { get; init; } = "Move out of group";
    public string MoveUp { get; init; } = "Move up";
    /// <summary>
    /// Despite its general name, this text is about the clipboard.
    /// </summary>
    public string NoImage { get; init; } = "The clipboard holds no image.";
    public string NoPaintLayer { get; init; } = "There is no paint to erase.";
    public string None { get; init; } = "None";
    public string NothingSelected { get; init; } = "Nothing is selected.";
    public string NothingToTrim { get; init; } = "There are no uniform edges to trim.";
    public string Opacity { get; init; } = "Opacity";
    public string OpenImage { get; init; } = "Open image";
    public string OpenProject { get; init; } = "Open project";
    public string Oranges { get; init; } = "Oranges";
    public string Original { get; init; } = "Original";
    public string Paint { get; init; } = "Paint";
    public string Pan { get; init; } = "Pan";
    public string PanelLabel { get; init; } = "Editor settings";
    public string PickNeutralHint { get; init; } = "Click a spot that should be neutral grey.";
    public string PickWhiteBalance { get; init; } = "Pick white balance";
    public string Pixelate { get; init; } = "Pixelate";
    public string Posterize { get; init; } = "Posterize";
    /// <summary>
    /// The text ends in a single ellipsis character, not three dots.
    /// </summary>
    public string Processing { get; init; } = "Processing…";
    public string ProjectFailed { get; init; } = "The project could not be opened.";
    public string Purples { get; init; } = "Purples";
    public string Quality { get; init; } = "Quality";
    public string Rectangle { get; init; } = "Rectangle";
    /// <summary>
    /// Redact is also what FormatKind shows for the "Redaction" kind.
    /// </summary>
    public string Redact { get; init; } = "Redact";
    public string RedactionStyle { get; init; } = "Redaction style";
    public string Redo { get; init; } = "Redo";
    public string Reds { get; init; } = "Reds";
    public string RemoveMetadata { get; init; } = "Remove all";
    public string Reset { get; init; } = "Reset";
    public string Resize { get; init; } = "Resize";
    public string RotateLeft { get; init; } = "Rotate left";
    public string RotateRight { get; init; } = "Rotate right";
    public string Rotation { get; init; } = "Rotation";
    public string Saturation { get; init; } = "Saturation";
    public string SaveProject { get; init; } = "Save project";
    public string Select { get; init; } = "Select";
    public string SelectEllipse { get; init; } = "Elliptical selection";
    public string SelectRectangle { get; init; } = "Rectangular selection";
    /// <summary>
    /// The text is only "Selected", and it doesn't repeat the word annotation.
    /// </summary>
    public string SelectedAnnotation { get; init; } = "Selected";
    public string Selection { get; init; } = "Selection";
    public string SendToBack { get; init; } = "Send to back";
    public string Sepia { get; init; } = "Sepia";
    public string Shadows { get; init; } = "Shadows";
    public string Sharpen { get; init; } = "Sharpen";
    public string Show { get; init; } = "Show";
    public string ShowingOriginal { get; init; } = "Showing the original";
    public string Solid { get; init; } = "Solid";
    public string Step { get; init; } = "Step";
    public string Straighten { get; init; } = "Straighten";
    public string StripSensitiveMetadata { get; init; } = "Remove location and personal data";
    public string StrokeColor { get; init; } = "Stroke colour";
    public string StrokeWidth { get; init; } = "Stroke width";
    public string Temperature { get; init; } = "Temperature";
    public string Text { get; init; } = "Text";
    public string TextNeedsFont { get; init; } = "Text cannot be drawn: no font is available.";
    public string Threshold { get; init; } = "Threshold";
    public string Tint { get; init; } = "Tint";
    public string Tolerance { get; init; } = "Tolerance";
    public string ToolbarLabel { get; init; } = "Editor tools";
    public string Tools { get; init; } = "Tools";
    public string Transform { get; init; } = "Transform";
    public string Transparent { get; init; } = "Transparent";
    public string Trim { get; init; } = "Trim";
    public string Undo { get; init; } = "Undo";
    public string Ungroup { get; init; } = "Ungroup";
    public string Unlock { get; init; } = "Unlock";
    public string UnsupportedFormat { get; init; } = "This file is not an image format the editor can open.";
    public string Vibrance { get; init; } = "Vibrance";
    public string Vignette { get; init; } = "Vignette";
    public string WhiteBalance { get; init; } = "White balance";
    public string Whites { get; init; } = "Whites";
    public string Width { get; init; } = "Width";
    public string Yellows { get; init; } = "Yellows";
    public string ZoomBlur { get; init; } = "Zoom blur";
    public string ZoomIn { get; init; } = "Zoom in";
    public string ZoomOut { get; init; } = "Zoom out";
    /// <summary>
    /// Last of the plain properties; the Format methods below read several of them.
    /// </summary>
    public string ZoomToFit { get; init; } = "Zoom to fit";

    /// <summary>The name of an annotation or layer kind (their <c>Kind</c>), through this record's own words where it has them.</summary>
    public virtual string FormatKind(string kind) => kind switch
    {
        "Arrow" => Arrow,
        "Brush" => Brush,
        "Ellipse" => Ellipse,
        "Fill" => Fill,
        "Freehand" => Draw,
        "Group" => Group,
        "Highlight" => Highlight,
        "Line" => Line,
        "Paint" => Paint,
        "Rectangle" => Rectangle,
        "Redaction" => Redact,
        "Step" => Step,
        "Text" => Text,
        _ => kind,
    };

    /// <summary>
    /// The enum member's name is split into words, so "TopLeft" becomes "Top left"; the result is
    /// English only, so other languages need an override.
    /// </summary>
    public virtual string FormatAnchor(BraretorAnchor anchor) => Words(anchor.ToString());

    /// <summary>
    /// SourceOver is shown as the hard-coded "Normal", which no property supplies, so only an
    /// override can translate it; every other mode goes through Words.
    /// </summary>
    public virtual string FormatBlendMode(BraretorBlendMode mode) => mode == BraretorBlendMode.SourceOver ? "Normal" : Words(mode.ToString());

    /// <summary>The share of pixels clipped to black and to white, e.g. "0.5% shadows, 2.5% highlights clipped".</summary>
    public virtual string FormatClipping(double shadows, double highlights) =>
        string.Format(CultureInfo.InvariantCulture, "{0:0.#}% shadows, {1:0.#}% highlights clipped", shadows * 100, highlights * 100);

    /// <summary>
    /// For 1920 and 1080 this gives "1920 × 1080 px", and the "px" is fixed text.
    /// </summary>
    public virtual string FormatDimensions(int width, int height) => $"{width} × {height} px";

    /// <summary>
    /// The value is a fraction, and the "0" format rounds to a whole percent: 0.456 becomes 45.6
    /// and then "46%". Invariant culture keeps the output the same in every locale.
    /// </summary>
    public virtual string FormatPercent(double value) => string.Format(CultureInfo.InvariantCulture, "{0:0}%", value * 100);

    /// <summary>
    /// The hex text is inserted exactly as the caller gives it.
    /// </summary>
    public virtual string FormatPickedColor(string hex) => $"Picked colour {hex}";

    /// <summary>"TopLeft" → "Top left".</summary>
    private static string Words(string name)
    {
        // The regex inserts a space at each boundary where a lower-case letter is followed by a
        // capital, and then everything is lower-cased: "TopLeft" gives "Top Left" and then "top
        // left".
        var words = SplitWords().Replace(name, " ").ToLowerInvariant();
        // Only the first character is put back in upper case, so "top left" becomes "Top left";
        // enum names are never empty, so words[0] exists.
        return char.ToUpperInvariant(words[0]) + words[1..];
    }

    /// <summary>
    /// Both parts of the pattern are zero-width, so Replace inserts the space without removing any
    /// letter. Because the lookbehind needs a lower-case letter, a run of capitals isn't split
    /// between its letters.
    /// </summary>
    [GeneratedRegex("(?<=[a-z])(?=[A-Z])")]
    private static partial Regex SplitWords();
}
