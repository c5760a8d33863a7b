/*
 * Provides the editor's icons as constant strings, each a complete inline SVG element. Every icon
 * is built from the shared Open prefix, its own shapes and the Close suffix, and because all three
 * are constants the compiler joins them into one literal. The shared prefix sets a 24-unit viewBox
 * drawn at 20 pixels, and strokes in currentColor so an icon takes the surrounding CSS text
 * colour. It also hides the icon from assistive technology and from keyboard focus, and adds the
 * bmg-icon class so styles can target the icons.
 */
namespace Bit.Braretor.Blazor;

/// <summary>The toolbar and panel icons: inline SVG markup (24×24, drawn in the current text colour).</summary>
public static class BraretorIcons
{
    /// <summary>
    /// The 24-unit viewBox is scaled down to 20 by 20 pixels. With fill="none", only strokes show
    /// unless a child element sets a fill of its own. aria-hidden and focusable="false" keep the
    /// icon out of the accessibility tree and the tab order, so the surrounding button has to carry
    /// the label.
    /// </summary>
    private const string Open = "<svg class=\"bmg-icon\" viewBox=\"0 0 24 24\" width=\"20\" height=\"20\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\">";
    /// <summary>
    /// Open and Close are private, so outside code sees only the finished icons.
    /// </summary>
    private const string Close = "</svg>";

    /// <summary>
    /// These are public const fields, so their values are copied into any assembly that uses them
    /// when it compiles; changing an icon takes effect there only after that assembly is rebuilt.
    /// </summary>
    public const string Select = Open + "<path d=\"M5 3l14 8-6 2-3 6z\"/>" + Close;
    public const string Pan = Open + "<path d=\"M12 2v20M2 12h20M12 2l-3 3M12 2l3 3M12 22l-3-3M12 22l3-3M2 12l3-3M2 12l3 3M22 12l-3-3M22 12l-3 3\"/>" + Close;
    public const string Crop = Open + "<path d=\"M6 2v16h16M2 6h16v16\"/>" + Close;
    public const string Pen = Open + "<path d=\"M3 21l4-1L20 7l-3-3L4 17zM14 7l3 3\"/>" + Close;
    public const string Arrow = Open + "<path d=\"M5 19L19 5M9 5h10v10\"/>" + Close;
    public const string Line = Open + "<path d=\"M5 19L19 5\"/>" + Close;
    public const string Rectangle = Open + "<rect x=\"3\" y=\"5\" width=\"18\" height=\"14\" rx=\"1\"/>" + Close;
    public const string Ellipse = Open + "<ellipse cx=\"12\" cy=\"12\" rx=\"9\" ry=\"7\"/>" + Close;
    public const string Text = Open + "<path d=\"M5 5h14M12 5v14M9 19h6\"/>" + Close;
    public const string Step = Open + "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M11 8l2-1v10\"/>" + Close;
    public const string Highlight = Open + "<path d=\"M9 15l-5 5h6l2-2M9 15l8-11 4 4-9 10zM9 15l3 3\"/>" + Close;
    /// <summary>
    /// This is the only icon whose shape sets fill="currentColor", overriding the prefix's
    /// fill="none" so the bar is solid.
    /// </summary>
    public const string Redact = Open + "<rect x=\"3\" y=\"8\" width=\"18\" height=\"8\" fill=\"currentColor\"/>" + Close;
    public const string Brush = Open + "<path d=\"M20 3L10 13M7 14c-2 0-3 2-3 4s-1 3-2 3h5c2 0 4-2 4-4s-2-3-4-3z\"/>" + Close;
    public const string Eraser = Open + "<path d=\"M8 20h12M4 16l10-10 6 6-8 8H8z\"/>" + Close;
    public const string Fill = Open + "<path d=\"M5 11l7-7 7 7-7 7zM19 15s2 2.5 2 4a2 2 0 0 1-4 0c0-1.5 2-4 2-4z\"/>" + Close;
    /// <summary>
    /// This icon uses two path elements; both sit inside the one svg element that Open starts.
    /// </summary>
    public const string MagicEraser = Open + "<path d=\"M4 20L14 10M15 3v3M18 6h3M19 3l-2 2M9 3v2M21 11h-2\"/><path d=\"M14 10l2 2\"/>" + Close;
    public const string Eyedropper = Open + "<path d=\"M19 3a2.8 2.8 0 0 1 0 4l-3 3-4-4 3-3a2.8 2.8 0 0 1 4 0zM12 6l6 6M14 8L5 17l-1 3 3-1 9-9\"/>" + Close;
    /// <summary>
    /// This selection icon and the next two are the only ones that use stroke-dasharray, which
    /// draws their outlines dashed.
    /// </summary>
    public const string SelectRectangle = Open + "<rect x=\"4\" y=\"5\" width=\"16\" height=\"14\" stroke-dasharray=\"3 3\"/>" + Close;
    public const string SelectEllipse = Open + "<ellipse cx=\"12\" cy=\"12\" rx=\"9\" ry=\"7\" stroke-dasharray=\"3 3\"/>" + Close;
    public const string Lasso = Open + "<path d=\"M7 18c-3-1-4-4-3-7 2-5 11-7 15-3 3 3-1 8-7 8-2 0-4 0-5 2-1 1 0 3 1 3\" stroke-dasharray=\"3 2\"/>" + Close;
    public const string MagicWand = Open + "<path d=\"M3 21L14 10M15 3v3M18 6h3M19 3l-2 2M13 7l4 4\"/>" + Close;
    public const string RotateLeft = Open + "<path d=\"M3 4v6h6M3.5 14a9 9 0 1 0 2-9.5L3 10\"/>" + Close;
    public const string RotateRight = Open + "<path d=\"M21 4v6h-6M20.5 14a9 9 0 1 1-2-9.5L21 10\"/>" + Close;
    public const string FlipHorizontal = Open + "<path d=\"M12 3v18M9 6L3 18h6zM15 6l6 12h-6z\"/>" + Close;
    public const string FlipVertical = Open + "<path d=\"M3 12h18M6 9L18 3v6zM6 15l12 6v-6z\"/>" + Close;
    public const string Undo = Open + "<path d=\"M9 14L4 9l5-5M4 9h11a5 5 0 0 1 0 10h-3\"/>" + Close;
    public const string Redo = Open + "<path d=\"M15 14l5-5-5-5M20 9H9a5 5 0 0 0 0 10h3\"/>" + Close;
    public const string Reset = Open + "<path d=\"M3 12a9 9 0 1 0 3-6.7L3 8M3 3v5h5\"/>" + Close;
    /// <summary>
    /// Some icons, such as this one, combine more than one element between Open and Close.
    /// </summary>
    public const string Compare = Open + "<rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" rx=\"1\"/><path d=\"M12 2v20\"/>" + Close;
    public const string Delete = Open + "<path d=\"M4 7h16M10 11v6M14 11v6M6 7l1 13h10l1-13M9 7V4h6v3\"/>" + Close;
    public const string Duplicate = Open + "<rect x=\"8\" y=\"8\" width=\"12\" height=\"12\" rx=\"1\"/><path d=\"M16 8V4H4v12h4\"/>" + Close;
    public const string MoveUp = Open + "<path d=\"M12 19V5M5 12l7-7 7 7\"/>" + Close;
    public const string MoveDown = Open + "<path d=\"M12 5v14M5 12l7 7 7-7\"/>" + Close;
    /// <summary>
    /// Visible and Hidden form a pair for the two states of one toggle, as do Locked and Unlocked
    /// below.
    /// </summary>
    public const string Visible = Open + "<path d=\"M2 12s4-7 10-7 10 7 10 7-4 7-10 7S2 12 2 12z\"/><circle cx=\"12\" cy=\"12\" r=\"3\"/>" + Close;
    public const string Hidden = Open + "<path d=\"M3 3l18 18M10.6 5.1A10 10 0 0 1 12 5c6 0 10 7 10 7a17 17 0 0 1-3 3.7M6.6 6.6A17 17 0 0 0 2 12s4 7 10 7a9.7 9.7 0 0 0 5.4-1.6M9.9 9.9a3 3 0 0 0 4.2 4.2\"/>" + Close;
    public const string Locked = Open + "<rect x=\"5\" y=\"11\" width=\"14\" height=\"10\" rx=\"1\"/><path d=\"M8 11V7a4 4 0 0 1 8 0v4\"/>" + Close;
    /// <summary>
    /// Unlocked repeats the body rectangle from Locked and differs only in its path.
    /// </summary>
    public const string Unlocked = Open + "<rect x=\"5\" y=\"11\" width=\"14\" height=\"10\" rx=\"1\"/><path d=\"M8 11V7a4 4 0 0 1 7.7-1.5\"/>" + Close;
}
