/*
 * Maps seven tool kinds to shared builder instances that turn a drag plus the current settings
 * into an annotation. The editor is expected to call BuildPreview while the pointer moves for live
 * feedback, then BuildFinal on release. Every BuildFinal except freehand discards drags smaller
 * than 3 image pixels by returning null, so a plain click adds nothing. The builders keep no
 * fields, so one instance per kind serves every drag.
 */
namespace Bit.Braretor;

/// <summary>
/// Built-in tool builders for the vector drawing tools.
/// </summary>
public static class BraretorEditorTools
{
    /// <summary>
    /// Gets a dictionary of built-in <see cref="BraretorEditorToolKind"/> to <see cref="IBraretorEditorTool"/> implementations.
    /// </summary>
    public static IReadOnlyDictionary<BraretorEditorToolKind, IBraretorEditorTool> BuiltIn { get; } = new Dictionary<BraretorEditorToolKind, IBraretorEditorTool>
    {
        [BraretorEditorToolKind.Draw] = new FreehandTool(),
        [BraretorEditorToolKind.Line] = new LineTool(),
        [BraretorEditorToolKind.Arrow] = new ArrowTool(),
        [BraretorEditorToolKind.Rectangle] = new RectangleTool(),
        [BraretorEditorToolKind.Ellipse] = new EllipseTool(),
        [BraretorEditorToolKind.Highlight] = new HighlightTool(),
        [BraretorEditorToolKind.Redact] = new RedactTool()
    };

    /// <summary>
    /// Freehand drawing tool — accumulates points along the drag path.
    /// </summary>
    private sealed class FreehandTool : IBraretorEditorTool
    {
        /// <summary>
        /// Passes drag.Points straight into the annotation and clears the fill, so an open stroke
        /// is never filled even when settings.Filled is true.
        /// </summary>
        public BraretorAnnotation? BuildPreview(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            // Before the first pointer sample arrives there is nothing to draw, so no preview is
            // produced.
            if (drag.Points.Count < 1)
            {
                return null;
            }

            return new BraretorFreehandAnnotation
            {
                Points = drag.Points,
                Style = settings.ToShapeStyle() with { FillColor = null },
                Opacity = settings.Opacity
            };
        }

        public BraretorAnnotation? BuildFinal(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            // A freehand stroke of any length is useful, even a single point (a dot).
            return BuildPreview(drag, settings);
        }
    }

    /// <summary>
    /// Line tool with ortho-lock via Shift key.
    /// </summary>
    private sealed class LineTool : IBraretorEditorTool
    {
        /// <summary>
        /// ConstrainedEnd snaps the angle to multiples of 15° under Shift but keeps the drag
        /// length; for example, Start (0,0) and Current (10,1) give an end near (10.05,0).
        /// </summary>
        public BraretorAnnotation BuildPreview(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            return new BraretorLineAnnotation
            {
                Start = drag.Start,
                End = drag.ConstrainedEnd,
                Style = settings.ToShapeStyle(),
                Opacity = settings.Opacity
            };
        }

        public BraretorAnnotation? BuildFinal(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            // Measured on the raw Current point, which gives the same result as the snapped end
            // because snapping keeps the length; Start (0,0) and Current (2,2) are 2.83 apart and
            // are dropped.
            return System.Numerics.Vector2.Distance(drag.Start, drag.Current) < 3 ? null : BuildPreview(drag, settings);
        }
    }

    /// <summary>
    /// Arrow tool with ortho-lock via Shift key.
    /// </summary>
    private sealed class ArrowTool : IBraretorEditorTool
    {
        public BraretorAnnotation BuildPreview(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            return new BraretorArrowAnnotation
            {
                Start = drag.Start,
                End = drag.ConstrainedEnd,
                Style = settings.ToShapeStyle(),
                Opacity = settings.Opacity
            };
        }

        public BraretorAnnotation? BuildFinal(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            // Same 3-pixel click threshold as the line tool.
            return System.Numerics.Vector2.Distance(drag.Start, drag.Current) < 3 ? null : BuildPreview(drag, settings);
        }
    }

    /// <summary>
    /// Axis-aligned rectangle tool.
    /// </summary>
    private sealed class RectangleTool : IBraretorEditorTool
    {
        /// <summary>
        /// drag.Rectangle is normalized to a positive size; under Shift it becomes a square of the
        /// larger side anchored at Start, so Start (10,10) and Current (4,12) give (4,10,6,6).
        /// </summary>
        public BraretorAnnotation BuildPreview(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            return new BraretorRectangleAnnotation
            {
                Rectangle = drag.Rectangle,
                Style = settings.ToShapeStyle(),
                Opacity = settings.Opacity
            };
        }

        public BraretorAnnotation? BuildFinal(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            var rect = drag.Rectangle;
            // Either side under 3 discards the shape, so a long but thin 100×2 drag produces
            // nothing.
            return rect.Width < 3 || rect.Height < 3 ? null : BuildPreview(drag, settings);
        }
    }

    /// <summary>
    /// Ellipse tool bounded by the drag rectangle.
    /// </summary>
    private sealed class EllipseTool : IBraretorEditorTool
    {
        /// <summary>
        /// Holding Shift squares the bounding rectangle, so the ellipse becomes a circle.
        /// </summary>
        public BraretorAnnotation BuildPreview(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            return new BraretorEllipseAnnotation
            {
                Rectangle = drag.Rectangle,
                Style = settings.ToShapeStyle(),
                Opacity = settings.Opacity
            };
        }

        public BraretorAnnotation? BuildFinal(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            var rect = drag.Rectangle;
            return rect.Width < 3 || rect.Height < 3 ? null : BuildPreview(drag, settings);
        }
    }

    /// <summary>
    /// Highlight tool — semi-transparent filled rectangle for marking text.
    /// </summary>
    private sealed class HighlightTool : IBraretorEditorTool
    {
        /// <summary>
        /// Ignores the stroke, fill and opacity settings; the color and its alpha come only from
        /// HighlightColor, which has no init accessor and so always keeps its default.
        /// </summary>
        public BraretorAnnotation BuildPreview(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            return new BraretorHighlightAnnotation
            {
                Rectangle = drag.Rectangle,
                Color = settings.HighlightColor
            };
        }

        public BraretorAnnotation? BuildFinal(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            var rect = drag.Rectangle;
            return rect.Width < 3 || rect.Height < 3 ? null : BuildPreview(drag, settings);
        }
    }

    /// <summary>
    /// Redaction tool — black box or pixelation over the drag rectangle.
    /// </summary>
    private sealed class RedactTool : IBraretorEditorTool
    {
        /// <summary>
        /// Only the mode follows the settings; the strength comes from RedactionStrength, which has
        /// no setter, and the box color is fixed to black whatever stroke color is chosen.
        /// </summary>
        public BraretorAnnotation BuildPreview(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            return new BraretorRedactionAnnotation
            {
                Rectangle = drag.Rectangle,
                Mode = settings.RedactionMode,
                Strength = settings.RedactionStrength,
                Color = BraretorRgba32.Black
            };
        }

        public BraretorAnnotation? BuildFinal(BraretorToolDrag drag, BraretorEditorToolSettings settings)
        {
            var rect = drag.Rectangle;
            // Uses the same 3-pixel minimum on both sides as the other rectangle-based tools.
            return rect.Width < 3 || rect.Height < 3 ? null : BuildPreview(drag, settings);
        }
    }
}
