/*
 * Copies the non-null settings onto a newly connected edge, so a null setting leaves that edge
 * property as it was. The edge type is the exception: it is always assigned, falling back to the
 * caller's default. The other properties are copied field by field; path options are copied as a
 * clone.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace Bit.Blow
{
    /// <summary>
    /// Settings given to every edge the user connects. A null value leaves the edge's own default.
    /// </summary>
    public sealed class BlowDefaultEdgeOptions
    {
        public BlowEdgeType? Type { get; set; }
        public BlowEdgePathOptions? PathOptions { get; set; }
        public bool? Animated { get; set; }
        public double? StrokeWidth { get; set; }
        public string? Stroke { get; set; }
        public bool? MarkerStart { get; set; }
        public bool? MarkerEnd { get; set; }
        public BlowMarkerType? MarkerType { get; set; }
        public string? MarkerColor { get; set; }
        public bool? Deletable { get; set; }
        public bool? Reconnectable { get; set; }
        public string? Class { get; set; }
        public string? Style { get; set; }

        /// <summary>Applies the set values to a new edge; its type falls back to <paramref name="defaultType"/>.</summary>
        public void ApplyTo(BlowEdge edge, BlowEdgeType defaultType)
        {
            // The type is the only property assigned unconditionally. With Type null and
            // defaultType X, the edge gets X even if it already had another type.
            edge.Type = Type ?? defaultType;
            // The edge receives the result of PathOptions.Clone() rather than this object's own
            // PathOptions instance.
            if (PathOptions is not null) edge.PathOptions = PathOptions.Clone();
            if (Animated is { } animated) edge.Animated = animated;
            if (StrokeWidth is { } strokeWidth) edge.StrokeWidth = strokeWidth;
            if (Stroke is not null) edge.Stroke = Stroke;
            if (MarkerStart is { } markerStart) edge.MarkerStart = markerStart;
            if (MarkerEnd is { } markerEnd) edge.MarkerEnd = markerEnd;
            if (MarkerType is { } markerType) edge.MarkerType = markerType;
            if (MarkerColor is not null) edge.MarkerColor = MarkerColor;
            if (Deletable is { } deletable) edge.Deletable = deletable;
            if (Reconnectable is { } reconnectable) edge.Reconnectable = reconnectable;
            if (Class is not null) edge.Class = Class;
            if (Style is not null) edge.Style = Style;
        }
    }
}
