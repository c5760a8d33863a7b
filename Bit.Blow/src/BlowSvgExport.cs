/*
 * Builds a standalone SVG string from nodes and edges. Nodes are first indexed by id, and
 * BlowEdgeLayout.Nest resolves each node's absolute position, depth and hidden state. Then each
 * drawn node gets a box in `rects`. Each edge that has visible ends is anchored to those boxes and
 * turned into path data, either as a loop, as a routed path or as a computed path. The document
 * bounds come from the boxes plus the points that PointsOf extracts from every path. Colors pass
 * through Paint, text through Escape and numbers through F, so the output does not depend on the
 * input strings or on the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bit.Blow;

/// <summary>
/// Renders a graph to a standalone SVG document: group nodes first, then edges and their labels,
/// then the other nodes on top. Edge paths come from <see cref="BlowEdgePath"/>; routed edges go
/// through the configured router.
/// </summary>
public static class BlowSvgExport
{
    /// <summary>
    /// Invariant culture keeps the decimal point a '.', as SVG number syntax requires.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Accepts a hex color of 3 to 8 digits, a word of up to 30 letters, or an rgb/rgba/hsl/hsla
    /// call with a short argument list. Quotes and angle brackets never match, so they cannot reach
    /// an attribute through Paint. The 50 ms timeout makes a slow match throw instead of running
    /// on.
    /// </summary>
    private static readonly Regex SafeColor = new(
        @"^(#[0-9a-fA-F]{3,8}|[a-zA-Z]{1,30}|(rgb|rgba|hsl|hsla)\(\s*[0-9.,%\s/+-]{1,60}\))$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    /// <param name="nodes">The nodes to render (hidden ones and hidden descendants are skipped).</param>
    /// <param name="edges">The edges to render (hidden ones are skipped).</param>
    public static string ToSvg(IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowEdge> edges,
        BlowSvgExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);
        // A fresh default options object is built per call when none is given.
        var o = options ?? new BlowSvgExportOptions();

        var index = new Dictionary<string, BlowNode>(StringComparer.Ordinal);
        // TryAdd keeps the first node for each id; later duplicates fail the `index[node.Id] !=
        // node` test below and are not drawn.
        foreach (var n in nodes) index.TryAdd(n.Id, n);
        var nesting = new Dictionary<string, BlowEdgeLayout.Nesting>(StringComparer.Ordinal);
        // Nest fills `nesting` with the position, depth and hidden flag of the nodes; the loop
        // below looks up `nesting[node.Id]` directly, so it depends on there being an entry for
        // every id.
        BlowEdgeLayout.Nest(nodes, index, nesting);

        var rects = new Dictionary<string, BlowRect>(StringComparer.Ordinal);
        var drawn = new List<BlowNode>();
        foreach (var node in nodes)
        {
            var n = nesting[node.Id];
            if (n.Hidden || index[node.Id] != node) continue;
            // Only drawn nodes get a rect, so membership in `rects` is what Visible tests.
            rects[node.Id] = AbsoluteRect(node, n.Position, o.NodeOrigin);
            drawn.Add(node);
        }

        var edgeData = new List<(BlowEdge Edge, BlowPathResult PathData)>();
        // A node counts as visible only if it received a rect, which means it is neither hidden
        // nor a duplicate id.
        bool Visible(BlowNode n) => rects.ContainsKey(n.Id);
        BlowSpatialGrid<(string Id, BlowRect Rect)>? grid = null;
        foreach (var edge in edges)
        {
            if (edge.Hidden) continue;
            // DisplayedEnd picks the node drawn for this end under the Visible test. When its out
            // flag is set, the edge's named handle is ignored below.
            var source = BlowEdgeLayout.DisplayedEnd(index, edge.Source, Visible, out var sourceExpanded);
            if (source is null || !Visible(source)) continue;
            var target = BlowEdgeLayout.DisplayedEnd(index, edge.Target, Visible, out var targetExpanded);
            if (target is null || !Visible(target)) continue;
            // If either end was redirected and both ends land on one node, the edge is dropped
            // rather than drawn as a loop; true self-edges, with neither flag set, still draw as
            // loops.
            if ((sourceExpanded || targetExpanded) && source == target) continue;

            var sourceRect = rects[source.Id];
            var targetRect = rects[target.Id];
            // A null handle id makes Anchor use the node's default side instead of a handle that
            // belongs to another node.
            var (x1, y1, sourcePos) = Anchor(source, sourceRect, BlowHandleType.Source,
                sourceExpanded ? null : edge.SourceHandle, source.SourcePosition);
            var (x2, y2, targetPos) = Anchor(target, targetRect, BlowHandleType.Target,
                targetExpanded ? null : edge.TargetHandle, target.TargetPosition);

            BlowPathResult path;
            if (source == target)
            {
                // Self-edges use a loop of radius 60 unless the edge's path options set one; the
                // source box is passed along with the anchors.
                path = BlowEdgePath.Loop(x1, y1, sourcePos, x2, y2, targetPos,
                    edge.PathOptions?.LoopRadius ?? 60, sourceRect);
            }
            else
            {
                BlowPathResult? routedPath = null;
                if (edge.Type == BlowEdgeType.Routed)
                {
                    var router = o.Routing ?? BlowRoutingOptions.Default;
                    // `??=` builds the spatial grid once, on the first routed edge, and reuses it
                    // for the rest.
                    var routed = router.Route(new BlowRouteRequest(edge,
                        new BlowXYPosition(x1, y1), sourcePos, new BlowXYPosition(x2, y2), targetPos,
                        Obstacles(grid ??= Grid(rects), sourceRect, targetRect, source, target, index)));
                    // A routing result counts only when it carries a path; otherwise routedPath
                    // stays null and the fallback below applies.
                    if (routed is { Path: not null } r) routedPath = r;
                }
                // A routed edge with no route is drawn as SmoothStep, because Compute is never
                // given the Routed type.
                path = routedPath ?? BlowEdgePath.Compute(edge.Type == BlowEdgeType.Routed ? BlowEdgeType.SmoothStep : edge.Type,
                    x1, y1, sourcePos, x2, y2, targetPos, edge.PathOptions);
            }
            edgeData.Add((edge, path));
        }

        // Bounds across nodes and edge geometry, padded.
        var left = rects.Count == 0 ? 0 : double.MaxValue;
        // With no rects, every bound starts at 0. Edges need visible ends, so there are no edge
        // points either. The padding step then gives a viewBox of width and height 2 × Padding.
        var top = rects.Count == 0 ? 0 : double.MaxValue;
        var right = rects.Count == 0 ? 0 : double.MinValue;
        var bottom = rects.Count == 0 ? 0 : double.MinValue;
        foreach (var rect in rects.Values)
        {
            left = Math.Min(left, rect.Left);
            top = Math.Min(top, rect.Top);
            right = Math.Max(right, rect.Right);
            bottom = Math.Max(bottom, rect.Bottom);
        }
        // Edge paths can bulge outside the node boxes, so their points widen the bounds too.
        foreach (var (_, p) in edgeData)
        {
            foreach (var (px, py) in PointsOf(p.Path))
            {
                left = Math.Min(left, px);
                top = Math.Min(top, py);
                right = Math.Max(right, px);
                bottom = Math.Max(bottom, py);
            }
        }

        // Example: boxes spanning x 10 to 110 with Padding 20 give left −10 and width 110 − (−10)
        // + 20 = 140, padding both sides.
        left -= o.Padding; top -= o.Padding;
        var width = right - left + o.Padding;
        var height = bottom - top + o.Padding;

        var sb = new StringBuilder();
        // The viewBox starts at the padded top-left corner, so no shift of coordinates is needed;
        // the title is escaped because it goes into an attribute.
        sb.Append(F($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width:0.##}\" height=\"{height:0.##}\" viewBox=\"{left:0.##} {top:0.##} {width:0.##} {height:0.##}\" role=\"img\" aria-label=\"")).Append(Escape(o.Title)).Append("\">\n");
        sb.Append("<title>").Append(Escape(o.Title)).Append("</title>\n");

        // Markers (deduplicated by shape + color + size).
        var markers = new Dictionary<(BlowMarkerType, string, double, double), string>();
        // Returns a shared marker id for an edge end, or null when that end shows no marker. Ids
        // are m0, m1 and so on, in order of first use. Two edges with the same shape, color, width
        // and height both get m0.
        string? Marker(BlowEdge e, bool show)
        {
            if (!show) return null;
            var spec = e.ResolveMarker(null!);
            // The marker color is the spec's color, else the edge stroke, else the option's edge
            // stroke. Paint filters each of these.
            var color = Paint(spec.Color ?? e.Stroke, o.EdgeStroke);
            var key = (spec.Type, color, spec.Width, spec.Height);
            if (!markers.TryGetValue(key, out var id)) markers[key] = id = $"m{markers.Count}";
            return id;
        }
        // Pre-scan markers so the <defs> can be emitted before the edges that reference them.
        var edgeBody = new StringBuilder();
        foreach (var (edge, path) in edgeData)
        {
            var startId = Marker(edge, edge.MarkerStart);
            var endId = Marker(edge, edge.MarkerEnd);
            // Path data is escaped because it lands inside the `d` attribute.
            edgeBody.Append("<path d=\"").Append(Escape(path.Path)).Append("\" fill=\"none\" stroke=\"")
                .Append(Paint(edge.Stroke, o.EdgeStroke)).Append(F($"\" stroke-width=\"{edge.StrokeWidth:0.##}\""));
            if (startId is not null) edgeBody.Append(" marker-start=\"url(#").Append(startId).Append(")\"");
            if (endId is not null) edgeBody.Append(" marker-end=\"url(#").Append(endId).Append(")\"");
            edgeBody.Append("/>\n");
            if (!string.IsNullOrEmpty(edge.Label))
            {
                // The label sits at the path's label point. paint-order draws the 4-wide stroke in
                // the background color under the fill, which leaves a halo over the edge. The
                // stroke is white when there is no background.
                edgeBody.Append(F($"<text x=\"{path.LabelX:0.##}\" y=\"{path.LabelY:0.##}\" text-anchor=\"middle\" dominant-baseline=\"central\" fill=\""))
                    .Append(Paint(null, o.TextColor)).Append("\" paint-order=\"stroke\" stroke=\"")
                    .Append(Paint(o.Background, "#ffffff")).Append("\" stroke-width=\"4\">").Append(Escape(edge.Label)).Append("</text>\n");
            }
        }

        // The edge loop above has already filled `markers`, so every id referenced in edgeBody is
        // defined here.
        if (markers.Count > 0)
        {
            sb.Append("<defs>\n");
            foreach (var ((type, color, w, h), id) in markers)
            {
                // The tip of each marker shape is at (9,6) in its 12×12 box, matching refX/refY,
                // so the tip lands on the path end; auto-start-reverse flips it at the start end.
                sb.Append("<marker id=\"").Append(id).Append(F($"\" viewBox=\"0 0 12 12\" refX=\"9\" refY=\"6\" markerWidth=\"{w:0.##}\" markerHeight=\"{h:0.##}\" orient=\"auto-start-reverse\">"));
                // ArrowClosed draws a filled triangle; every other marker type draws an open
                // chevron.
                sb.Append(type == BlowMarkerType.ArrowClosed
                    ? $"<path d=\"M1,1 L9,6 L1,11 z\" fill=\"{color}\" stroke=\"{color}\" stroke-width=\"1\"/>"
                    : $"<path d=\"M1,1 L9,6 L1,11\" fill=\"none\" stroke=\"{color}\" stroke-width=\"1.5\"/>");
                sb.Append("</marker>\n");
            }
            sb.Append("</defs>\n");
        }
        // The background rect covers exactly the padded viewBox.
        if (o.Background is not null)
        {
            sb.Append(F($"<rect x=\"{left:0.##}\" y=\"{top:0.##}\" width=\"{width:0.##}\" height=\"{height:0.##}\" fill=\"")).Append(Paint(o.Background, "#ffffff")).Append("\"/>\n");
        }

        // Parents draw before descendants (stable nesting depth, then document order) so nested
        // children always paint on top of their group.
        var ordered = drawn.OrderBy(n => nesting[n.Id].Depth).ToList();
        // Group nodes go to bg and all other nodes to fg, so edges can be written between the two.
        var bg = new StringBuilder();
        var fg = new StringBuilder();
        foreach (var node in ordered)
        {
            var rect = rects[node.Id];
            // Only the exact, case-sensitive type "group" gets group styling and a corner label.
            var isGroup = node.Type == "group";
            var target = isGroup ? bg : fg;
            target.Append(F($"<g><rect x=\"{rect.X:0.##}\" y=\"{rect.Y:0.##}\" width=\"{rect.Width:0.##}\" height=\"{rect.Height:0.##}\" rx=\"6\" fill=\"")).Append(Paint(null, isGroup ? o.GroupFill : o.NodeFill)).Append("\" stroke=\"").Append(Paint(null, isGroup ? o.GroupStroke : o.NodeStroke)).Append("\"/>");
            // AriaLabel stands in when the node has no Label.
            var label = node.Label ?? node.AriaLabel;
            if (!string.IsNullOrEmpty(label))
            {
                // Group labels sit 8 px in from the left edge and FontSize + 4 below the top;
                // other labels are centred in the box.
                var tx = isGroup ? rect.X + 8 : rect.X + rect.Width / 2;
                var ty = isGroup ? rect.Y + o.FontSize + 4 : rect.Y + rect.Height / 2;
                var anchor = isGroup ? "start" : "middle";
                target.Append(F($"<text x=\"{tx:0.##}\" y=\"{ty:0.##}\" text-anchor=\"{anchor}\" dominant-baseline=\"central\" fill=\"")).Append(Paint(null, o.TextColor)).Append("\">").Append(Escape(label!)).Append("</text>");
            }
            target.Append("</g>\n");
        }

        // One wrapping group sets the font for all node and edge text.
        sb.Append("<g font-family=\"").Append(Escape(o.FontFamily)).Append(F($"\" font-size=\"{o.FontSize:0.##}\">\n"));
        // The output order is groups, then edges, then other nodes, so edges cross over group
        // boxes but pass under ordinary nodes.
        sb.Append(bg).Append(edgeBody).Append(fg);
        sb.Append("</g>\n</svg>\n");
        return sb.ToString();
    }

    /// <summary>
    /// The origin is a fraction of the size, and the node's own origin overrides the option's.
    /// Example: position (100,50), size 40×20 and origin (0.5,0.5) give a rect at (80,40).
    /// </summary>
    private static BlowRect AbsoluteRect(BlowNode node, BlowXYPosition position, BlowXYPosition nodeOrigin)
    {
        var dims = node.EffectiveSize;
        var origin = node.Origin ?? nodeOrigin;
        return new BlowRect(position.X - origin.X * dims.Width, position.Y - origin.Y * dims.Height, dims.Width, dims.Height);
    }

    /// <summary>
    /// A measured handle, looked up by type and id, gives an offset from the rect's top-left and
    /// its own side. Without one, the midpoint of the fallback side is used, and any side other
    /// than Top, Bottom or Left means the right edge.
    /// </summary>
    private static (double X, double Y, BlowPosition Side) Anchor(BlowNode node, BlowRect rect,
        BlowHandleType type, string? handleId, BlowPosition fallback)
    {
        if (node.Handles.TryGetValue(BlowHandleBounds.Key(type, handleId), out var bounds))
            return (rect.X + bounds.OffsetX, rect.Y + bounds.OffsetY, bounds.Position);
        return fallback switch
        {
            BlowPosition.Top => (rect.X + rect.Width / 2, rect.Y, fallback),
            BlowPosition.Bottom => (rect.X + rect.Width / 2, rect.Bottom, fallback),
            BlowPosition.Left => (rect.X, rect.Y + rect.Height / 2, fallback),
            _ => (rect.Right, rect.Y + rect.Height / 2, fallback),
        };
    }

    private static List<BlowRect> Obstacles(BlowSpatialGrid<(string Id, BlowRect Rect)> grid,
        BlowRect source, BlowRect target, BlowNode from, BlowNode to,
        Dictionary<string, BlowNode> index)
    {
        // The grid's candidates near the area between the two boxes are filtered by
        // BlowEdgeLayout.Obstacles, which also gets the end nodes and the index.
        var area = BlowEdgeLayout.ObstacleArea(source, target);
        return BlowEdgeLayout.Obstacles(grid.Near(area), area, from, to, index);
    }

    private static BlowSpatialGrid<(string Id, BlowRect Rect)> Grid(Dictionary<string, BlowRect> rects)
    {
        var g = new BlowSpatialGrid<(string Id, BlowRect Rect)>();
        foreach (var (id, rect) in rects) g.Add((id, rect), rect);
        return g;
    }

    private static string Paint(string? value, string fallback)
    {
        // The value is trimmed before testing and returned trimmed. The fallback is tested
        // untrimmed, and if neither matches the result is black.
        if (value is not null && SafeColor.IsMatch(value.Trim())) return value.Trim();
        return SafeColor.IsMatch(fallback) ? fallback : "#000000";
    }

    /// <summary>
    /// Encodes the five XML-special characters, drops characters XML cannot hold, and keeps
    /// surrogate pairs only when complete.
    /// </summary>
    private static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&#39;"); break;
                // XML 1.0 forbids control characters (other than tab/LF/CR) even as numeric
                // references, and lone surrogates make the document ill-formed.
                case < ' ' and (not '\t' and not '\n' and not '\r'): break;
                // U+FFFE and U+FFFF are excluded from XML's character range, so they are dropped.
                case '\uFFFE' or '\uFFFF': break;
                default:
                    // An emoji arrives as a high and low surrogate pair; both are copied and `++i`
                    // skips the low half. A lone half of either kind is dropped.
                    if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    {
                        sb.Append(c).Append(text[++i]);
                    }
                    else if (!char.IsSurrogate(c))
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Formats the interpolated values with invariant culture, so 1.5 prints as "1.5" whatever the
    /// thread's culture is.
    /// </summary>
    private static string F(FormattableString s) => s.ToString(Inv);

    /// <summary>
    /// Advances past whitespace and SVG list separators (commas are generally optional).
    /// </summary>
    private static void SkipSeparators(string path, ref int i)
    {
        while (i < path.Length && (char.IsWhiteSpace(path[i]) || path[i] == ',')) i++;
    }

    /// <summary>
    /// Reads an optional-sign decimal number with an optional exponent.
    /// </summary>
    private static bool TryNumber(out double value, ref int i, string path)
    {
        // Leading separators are skipped, so "10,20" and "10 20" both read as two numbers.
        SkipSeparators(path, ref i);
        var start = i;
        if (i < path.Length && (path[i] == '-' || path[i] == '+')) i++;
        var mantissaDigits = 0;
        while (i < path.Length && char.IsAsciiDigit(path[i])) { i++; mantissaDigits++; }
        if (i < path.Length && path[i] == '.')
        {
            i++;
            while (i < path.Length && char.IsAsciiDigit(path[i])) { i++; mantissaDigits++; }
        }
        // A bare sign or a lone '.' has no digits; `i` is restored so the caller sees nothing
        // consumed.
        if (mantissaDigits == 0) { i = start; value = 0; return false; }
        if (i < path.Length && (path[i] == 'e' || path[i] == 'E'))
        {
            var expStart = i;
            i++;
            if (i < path.Length && (path[i] == '-' || path[i] == '+')) i++;
            var expDigits = 0;
            while (i < path.Length && char.IsAsciiDigit(path[i])) { i++; expDigits++; }
            // An 'e' with no exponent digits is left unread. Example: "1e" parses as 1 and stops
            // at 'e'.
            if (expDigits == 0) i = expStart;
        }
        // Values that overflow, such as "1e999", parse to infinity and are rejected by the
        // finiteness test.
        return double.TryParse(path.AsSpan(start, i - start), NumberStyles.Float, Inv, out value)
            && double.IsFinite(value);
    }

    private static bool FlagAt(ref int i, string path)
    {
        SkipSeparators(path, ref i);
        // A flag is one character, so "11" reads as two flags, matching SVG's compact arc syntax.
        if (i < path.Length && (path[i] is '0' or '1')) { i++; return true; }
        return false;
    }

    /// <summary>
    /// Relative coordinates are offsets from the current point (x, y). The current point itself is
    /// left for the caller to advance after all of a command's pairs are read.
    /// </summary>
    private static bool PairAt(bool relative, out double px, out double py, ref int i, string path,
        ref double x, double y)
    {
        double ax, ay;
        py = px = 0;
        if (!TryNumber(out ax, ref i, path) || !TryNumber(out ay, ref i, path)) return false;
        if (!relative) { px = ax; py = ay; }
        else { px = x + ax; py = y + ay; }
        return true;
    }

    /// <summary>
    /// Endpoint and control-point coordinates of the supported SVG path commands (for document
    /// bounds). Curves contribute their control points and arcs an over-estimated box, so the
    /// mark stays in frame.
    /// </summary>
    internal static List<(double X, double Y)> PointsOf(string path)
    {
        // On any malformed or unsupported input, the points gathered so far are returned.
        var points = new List<(double X, double Y)>();
        var i = 0;
        char command = '\0';
        double x = 0, y = 0, moveX = 0, moveY = 0, cx = 0, cy = 0;
        char lastCommand = '\0';

        while (true)
        {
            SkipSeparators(path, ref i);
            if (i >= path.Length) break;
            // A letter sets the command; numbers without a letter repeat the previous command.
            // Numbers before any command or right after Z end the parse.
            if (char.IsAsciiLetter(path[i]))
            {
                command = path[i++];
                // Z moves the current point back to the start of the subpath and reads no numbers.
                if (command is 'Z' or 'z') { x = moveX; y = moveY; continue; }
            }
            else if (command is '\0' or 'Z' or 'z') break;

            // Lower-case commands are relative; cmd is the upper-case form used for dispatch.
            var relative = char.IsAsciiLetterLower(command);
            var cmd = char.ToUpperInvariant(command);

            switch (cmd)
            {
                case 'T':
                {
                    double reflectX, reflectY;
                    // T reflects the previous control point only after Q or T; otherwise the
                    // control point is the current point. Example: a Q with control (10,0) ending
                    // at (20,10), followed by T, gives a control of (30,20).
                    if (lastCommand is 'Q' or 'T') { reflectX = 2 * x - cx; reflectY = 2 * y - cy; }
                    else { reflectX = x; reflectY = y; }
                    // The reflected control is stored so that a following T can reflect it again.
                    cx = reflectX; cy = reflectY;
                    if (!PairAt(relative, out var tx, out var ty, ref i, path, ref x, y)) return points;
                    points.Add((cx, cy));
                    x = tx; y = ty;
                    points.Add((x, y));
                    break;
                }
                case 'L' or 'M':
                    if (!PairAt(relative, out var lx, out var ly, ref i, path, ref x, y)) return points;
                    x = lx; y = ly;
                    points.Add((x, y));
                    // Extra coordinate pairs after M are line-tos, so the command switches to L or
                    // l while keeping its relativity.
                    if (char.ToUpperInvariant(command) == 'M') { moveX = x; moveY = y; command = relative ? 'l' : 'L'; }
                    break;
                case 'H':
                    if (!TryNumber(out var h, ref i, path)) return points;
                    x = relative ? x + h : h;
                    points.Add((x, y));
                    break;
                case 'V':
                    if (!TryNumber(out var v, ref i, path)) return points;
                    y = relative ? y + v : v;
                    points.Add((x, y));
                    break;
                case 'C':
                    if (!PairAt(relative, out var ax, out var ay, ref i, path, ref x, y)
                        || !PairAt(relative, out var bx, out var by, ref i, path, ref x, y)
                        || !PairAt(relative, out var ex, out var ey, ref i, path, ref x, y)) return points;
                    points.Add((ax, ay)); points.Add((bx, by));
                    // The second control point is kept so that a following S can reflect it.
                    cx = bx; cy = by; x = ex; y = ey;
                    points.Add((x, y));
                    break;
                case 'S':
                {
                    double reflectX, reflectY;
                    // S reflects only after C or S. cx/cy are also set by Q and T, and this check
                    // keeps those out.
                    if (lastCommand is 'C' or 'S') { reflectX = 2 * x - cx; reflectY = 2 * y - cy; }
                    else { reflectX = x; reflectY = y; }
                    if (!PairAt(relative, out var dx, out var dy, ref i, path, ref x, y)
                        || !PairAt(relative, out var endX, out var endY, ref i, path, ref x, y)) return points;
                    points.Add((reflectX, reflectY)); points.Add((dx, dy));
                    cx = dx; cy = dy; x = endX; y = endY;
                    points.Add((x, y));
                    break;
                }
                case 'Q':
                    if (!PairAt(relative, out var qx, out var qy, ref i, path, ref x, y)
                        || !PairAt(relative, out var qex, out var qey, ref i, path, ref x, y)) return points;
                    points.Add((qx, qy));
                    cx = qx; cy = qy; x = qex; y = qey;
                    points.Add((x, y));
                    break;
                case 'A':
                {
                    // rx, ry, x-axis-rotation, two flags, then the endpoint. The arc stays within
                    // this reach of the start point, which bounds the mark.
                    if (!TryNumber(out var radiusX, ref i, path) || !TryNumber(out var radiusY, ref i, path)
                        || !TryNumber(out _, ref i, path) || !FlagAt(ref i, path) || !FlagAt(ref i, path)
                        || !PairAt(relative, out var endX, out var endY, ref i, path, ref x, y)) return points;
                    // Reach is twice the larger of the largest radius and half the chord. Example:
                    // rx 10, ry 5 and a chord from (0,0) to (30,40) of length 50 give max(10,25) ×
                    // 2 = 50, so the box is (−50,−50) to (50,50).
                    var reach = 2 * Math.Max(Math.Max(Math.Abs(radiusX), Math.Abs(radiusY)),
                        Math.Sqrt(((endX - x) * (endX - x)) + ((endY - y) * (endY - y))) / 2);
                    points.Add((x - reach, y - reach)); points.Add((x + reach, y + reach));
                    x = endX; y = endY;
                    points.Add((x, y));
                    break;
                }
                default:
                    // Any command not handled above ends the parse.
                    return points;
            }
            // The upper-case command is recorded, so relative c, s, q and t also enable
            // reflection.
            lastCommand = cmd;
        }
        return points;
    }
}
