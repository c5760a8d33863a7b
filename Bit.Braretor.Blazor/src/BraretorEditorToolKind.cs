/*
 * Names each tool the editor can offer; the toolbar shows only the kinds that also have an entry
 * in its own tool table.
 */
namespace Bit.Braretor;


public enum BraretorEditorToolKind
{
    Select,
    Pan,
    Crop,
    Draw,
    Line,
    Arrow,
    Rectangle,
    Ellipse,
    Highlight,
    Redact,
    Text,
    Step,
    Brush,
    Eraser,
    Eyedropper,
    Fill,
    MagicEraser,
    SelectRectangle,
    SelectEllipse,
    Lasso,
    MagicWand,
}
