using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

/// <summary>
/// Renders one edge: its path, or the custom edge <see cref="Template"/> with the rendered marker ids, geometry, and endpoint nodes.
/// </summary>
public class BlowEdgeRenderer : ComponentBase
{
    /// <summary>The values an edge is rendered from, compared to skip renders that would change nothing.</summary>
    /// <param name="Context">The edge's per-frame context.</param>
    /// <param name="Selected">Whether the edge is selected.</param>
    /// <param name="Animated">Whether the edge is animated.</param>
    /// <param name="Class">The edge class.</param>
    /// <param name="Style">The edge stroke style.</param>
    /// <param name="Stroke">The edge stroke colour, or <see langword="null"/> for the theme one.</param>
    /// <param name="StrokeWidth">The edge stroke width.</param>
    /// <param name="Label">The edge label, or <see langword="null"/>.</param>
    /// <param name="LabelStyle">The label style.</param>
    /// <param name="LabelShowBg">Whether the label has a background.</param>
    /// <param name="LabelBgStyle">The label background style.</param>
    /// <param name="LabelBgPaddingX">Horizontal label background padding.</param>
    /// <param name="LabelBgPaddingY">Vertical label background padding.</param>
    /// <param name="LabelBgBorderRadius">Label background corner radius.</param>
    /// <param name="InteractionWidth">The interaction stroke width.</param>
    /// <param name="Focusable">Whether the edge is focusable itself.</param>
    /// <param name="Source">The source node id.</param>
    /// <param name="Target">The target node id.</param>
    /// <param name="Data">The user-defined edge data, compared by reference.</param>
    /// <param name="Settings">The render settings resolved for this edge, folded into the look.</param>
    private readonly record struct Look(
        object Context,
        bool Selected,
        bool Animated,
        string? Class,
        string? Style,
        string? Stroke,
        double StrokeWidth,
        string? Label,
        string? LabelStyle,
        bool LabelShowBg,
        string? LabelBgStyle,
        double LabelBgPaddingX,
        double LabelBgPaddingY,
        double LabelBgBorderRadius,
        double InteractionWidth,
        bool Focusable,
        string Source,
        string Target,
        BlowSameReference Data,
        object? Settings);

    /// <summary>Every instance's unique state-id prefix counter.</summary>
    private static int _ids;
    /// <summary>The look the current state was rendered with; a fresh computed look differs until the next render.</summary>
    private Look _renderedLook;

    /// <summary>The neutral edge view model.</summary>
    [Parameter, EditorRequired] public BlowEdge Edge { get; set; } = default!;
    /// <summary>This edge's per-frame context.</summary>
    [Parameter, EditorRequired] public BlowEdgeContext Context { get; set; } = default!;
    /// <summary>The resolved render settings for this edge (templates, label suppression, focusability, descriptions, and announcements).</summary>
    [Parameter, EditorRequired] public BlowEdgeRenderSettings Settings { get; set; } = new();
    /// <summary>The enclosing diagram's interaction callbacks.</summary>
    [Parameter] public BlowEdgeCallbacks Callbacks { get; set; } = BlowEdgeCallbacks.None;

    /// <summary>The custom edge template.</summary>
    private RenderFragment<BlowEdgeContext>? Template => Settings.Template;
    /// <summary>Whether the default renderer suppresses the label.</summary>
    private bool SuppressLabel => Settings.SuppressLabel;
    /// <summary>Whether the renderer lets edges be focusable.</summary>
    private bool Focusable => Settings.Focusable;
    /// <summary>The caller's description of the edge's actions.</summary>
    private string? DescribedBy => Settings.DescribedBy;
    /// <summary>The assistive labels the edge announcements are built from.</summary>
    private BlowAriaLabels AriaLabels => Settings.AriaLabels;
    /// <summary>The edge activation (Enter/Space, with whether Shift is held), from the kit.</summary>
    private EventCallback<bool> OnActivate => Callbacks.Activate;
    /// <summary>The edge selection (pointer down), from the kit.</summary>
    private EventCallback<PointerEventArgs> OnSelect => Callbacks.Select;
    /// <summary>The edge click, from the kit.</summary>
    private EventCallback<MouseEventArgs> OnClick => Callbacks.Click;
    /// <summary>The edge double-click, from the kit.</summary>
    private EventCallback<MouseEventArgs> OnDoubleClick => Callbacks.DoubleClick;
    /// <summary>The edge context menu, from the kit.</summary>
    private EventCallback<MouseEventArgs> OnContextMenu => Callbacks.ContextMenu;
    /// <summary>The edge pointer enter, from the kit.</summary>
    private EventCallback<MouseEventArgs> OnMouseEnter => Callbacks.MouseEnter;
    /// <summary>The edge pointer move, from the kit.</summary>
    private EventCallback<MouseEventArgs> OnMouseMove => Callbacks.MouseMove;
    /// <summary>The edge pointer leave, from the kit.</summary>
    private EventCallback<MouseEventArgs> OnMouseLeave => Callbacks.MouseLeave;

    /// <summary>The live look.</summary>
    private Look CurrentLook() => new(Context, Edge.Selected, Edge.Animated, Edge.Class, Edge.Style,
        Edge.Stroke, Edge.StrokeWidth, Edge.Label, Edge.LabelStyle, Edge.LabelShowBg, Edge.LabelBgStyle,
        Edge.LabelBgPaddingX, Edge.LabelBgPaddingY, Edge.LabelBgBorderRadius, Edge.InteractionWidth,
        Edge.Focusable, Edge.Source, Edge.Target, new(Edge.Data), Settings);

    /// <inheritdoc />
    protected override bool ShouldRender() => CurrentLook() != _renderedLook;

    /// <summary>This edge's instance-unique state-text element id.</summary>
    private readonly string _stateId = $"bit-blow-edge-state-{Interlocked.Increment(ref _ids)}";

    /// <summary>The element's aria-describedby: the state element first, then the caller's source.</summary>
    private string? DescribedByWith(string? stateText)
    {
        // A non-focusable edge gets no aria-describedby at all, even when the caller supplies one,
        // because it cannot receive focus.
        if (TabIndex is null) return null;
        // The desc element is only emitted when the state text is non-empty, so its id must not be
        // referenced otherwise. Without this check, aria-describedby could point to an element
        // that is not there.
        if (string.IsNullOrEmpty(stateText)) return DescribedBy;
        // The state element comes first, so screen readers read it before the caller's text. For
        // example, with instance 3 and DescribedBy "help", this yields "bit-blow-edge-state-3
        // help".
        return DescribedBy is null
            ? _stateId
            : _stateId + " " + DescribedBy;
    }

    /// <summary>The live path geometry.</summary>
    private BlowPathResult Geometry => Context.Geometry;

    /// <summary>Formats an SVG number with the invariant culture.</summary>
    private static string Inv(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The accessible name: the edge's own label, else the generated edge announcement.</summary>
    private string AriaLabel => !string.IsNullOrWhiteSpace(Edge.Label)
        ? Edge.Label
        : AriaLabels.EdgeLabel(Settings.NodeName?.Invoke(Edge.Source) ?? Edge.Source,
            Settings.NodeName?.Invoke(Edge.Target) ?? Edge.Target);

    /// <summary>The focus order; <see langword="null"/> drops the edge out of the Tab order.</summary>
    private string? TabIndex => Focusable && Edge.Focusable ? "0" : null;

    /// <summary>The pointer-move handler; the default callback when no consumer wants it.</summary>
    private EventCallback<MouseEventArgs> MouseMoveHandler
        => OnMouseMove.HasDelegate ? OnMouseMove : default;

    /// <summary>Selects the edge on pointer down, stopping the pane from dismissing the selection.</summary>
    private Task OnPointerDown(PointerEventArgs e) => OnSelect.InvokeAsync(e);

    /// <summary>Activates the edge on Enter and Space, and connects on the diagram's configured connect key.</summary>
    private Task OnKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            // The browser reports the Space key as a single space character. Shift is passed on so
            // the callback can tell Enter from Shift+Enter.
            case "Enter" or " ":
                return OnActivate.InvokeAsync(e.ShiftKey);
            default:
                var connectKey = Settings.ConnectionKey;
                // Ctrl, Meta and Alt combinations are excluded so they don't trigger a connect.
                // Shift is allowed, and the comparison ignores case, so "c" and "C" both match a
                // connect key of "c". A null ConnectionKey disables connecting.
                if (connectKey is not null && !e.CtrlKey && !e.MetaKey && !e.AltKey &&
                    string.Equals(e.Key, connectKey, StringComparison.OrdinalIgnoreCase))
                {
                    return Callbacks.Connect.InvokeAsync();
                }
                return Task.CompletedTask;
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Record the look before emitting anything, so ShouldRender compares later looks against
        // what this pass draws. Without this, _renderedLook keeps its default and nothing is ever
        // skipped. Data enters the look wrapped in BlowSameReference, so an edge whose Data object
        // is replaced re-renders even when its contents match.
        _renderedLook = CurrentLook();

        var state = Settings.State?.Invoke(Edge);
        // Only the first issue decides the severity class. No issues yields null.
        BlowValidationSeverity? severity = state is { Issues.Count: > 0 } s ? s.Issues[0].Severity : null;
        // State text is built only for focusable edges. This matches DescribedByWith, which is the
        // only place the text is referenced.
        var stateText = TabIndex is not null && state is { } current ? AriaLabels.EdgeState(current) : null;

        __builder.OpenElement(0, "g");
        // A false flag or a null Class concatenates as nothing. The severity suffix is appended
        // straight after Class.
        __builder.AddAttribute(1, "class", "bit-blow-edge " + (Edge.Selected ? "selected" : null) + " " + (Edge.Animated ? "animated" : null) + " " + Edge.Class + BlowNodeRenderer.SeverityClass(severity));
        __builder.AddAttribute(2, "data-id", Edge.Id);
        __builder.AddAttribute(3, "role", "group");
        __builder.AddAttribute(4, "aria-roledescription", AriaLabels.EdgeRoleDescription);
        __builder.AddAttribute(5, "tabindex", TabIndex);
        __builder.AddAttribute(6, "aria-label", AriaLabel);
        __builder.AddAttribute(7, "aria-describedby", DescribedByWith(stateText));
        __builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        __builder.AddAttribute(9, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
        // Stopping propagation keeps the pane from treating this pointer down as a click on empty
        // space, which would dismiss the selection.
        __builder.AddEventStopPropagationAttribute(10, "onpointerdown", true);
        __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        __builder.AddEventStopPropagationAttribute(12, "onclick", true);
        __builder.AddAttribute(13, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDoubleClick));
        __builder.AddEventStopPropagationAttribute(14, "ondblclick", true);
        __builder.AddAttribute(15, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OnContextMenu));
        __builder.AddEventStopPropagationAttribute(16, "oncontextmenu", true);
        // The browser's own menu is suppressed only when a consumer handles the context menu. With
        // no handler, the native menu still appears.
        __builder.AddEventPreventDefaultAttribute(17, "oncontextmenu", OnContextMenu.HasDelegate);
        __builder.AddAttribute(18, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseEnter));
        // With no consumer, a default callback is passed, which does nothing when invoked.
        __builder.AddAttribute(19, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, MouseMoveHandler));
        __builder.AddAttribute(20, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseLeave));
        // Sequence numbers 21 to 23 sit inside the conditional. They stay fixed so the diff
        // matches the desc element whether or not it was present before.
        if (!string.IsNullOrEmpty(stateText))
        {
            __builder.OpenElement(21, "desc");
            __builder.AddAttribute(22, "id", _stateId);
            __builder.AddContent(23, stateText);
            __builder.CloseElement();
        }
        // This transparent, wider stroke widens the hit area around the thin visible path. It is
        // emitted before the visible path, so the visible path paints on top of it.
        __builder.OpenElement(24, "path");
        __builder.AddAttribute(25, "class", "bit-blow-edge-interaction");
        __builder.AddAttribute(26, "d", Geometry.Path);
        __builder.AddAttribute(27, "fill", "none");
        __builder.AddAttribute(28, "stroke", "transparent");
        // Invariant formatting keeps the number valid SVG in every culture. For example, 1.5 stays
        // "1.5" rather than becoming "1,5".
        __builder.AddAttribute(29, "stroke-width", Inv(Edge.InteractionWidth));
        __builder.AddAttribute(30, "style", BlowEdgeStyles.InteractionWidth(Edge.InteractionWidth));
        __builder.CloseElement();
        if (Template is not null)
        {
            // A template replaces only the visible path and the label. The group, its handlers,
            // the state desc and the interaction path are still rendered around it.
            __builder.AddContent(31, Template(Context));
        }
        else
        {
            __builder.OpenElement(32, "path");
            __builder.AddAttribute(33, "class", "bit-blow-edge-path");
            __builder.AddAttribute(34, "d", Geometry.Path);
            __builder.AddAttribute(35, "fill", "none");
            // A null Stroke falls back to the theme's CSS variable.
            __builder.AddAttribute(36, "stroke", Edge.Stroke ?? "var(--bit-blow-edge-stroke)");
            __builder.AddAttribute(37, "stroke-width", Inv(Edge.StrokeWidth));
            __builder.AddAttribute(38, "style", Edge.Style);
            // Marker ids come from the per-frame context. A changed context therefore changes the
            // look and forces a redraw.
            __builder.AddAttribute(39, "marker-start", Context.MarkerStartUrl);
            __builder.AddAttribute(40, "marker-end", Context.MarkerEndUrl);
            __builder.CloseElement();
            // The label is drawn only when it is not suppressed and is non-empty. The accessible
            // name tests for whitespace instead, so a whitespace-only label is drawn but not used
            // as the name.
            if (!SuppressLabel && !string.IsNullOrEmpty(Edge.Label))
            {
                __builder.OpenComponent<BlowEdgeText>(41);
                __builder.AddComponentParameter(42, "X", Geometry.LabelX);
                __builder.AddComponentParameter(43, "Y", Geometry.LabelY);
                __builder.AddComponentParameter(44, "Label", Edge.Label);
                __builder.AddComponentParameter(45, "ShowBg", Edge.LabelShowBg);
                __builder.AddComponentParameter(46, "Style", Edge.LabelStyle);
                __builder.AddComponentParameter(47, "BgStyle", Edge.LabelBgStyle);
                __builder.AddComponentParameter(48, "PaddingX", Edge.LabelBgPaddingX);
                __builder.AddComponentParameter(49, "PaddingY", Edge.LabelBgPaddingY);
                __builder.AddComponentParameter(50, "BorderRadius", Edge.LabelBgBorderRadius);
                __builder.CloseComponent();
            }
        }
        __builder.CloseElement();
    }
}
