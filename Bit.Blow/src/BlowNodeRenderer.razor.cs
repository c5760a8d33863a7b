/*
 * Renders one graph node as an absolutely positioned div whose class, inline style and ARIA
 * attributes come from the node and the shared render settings, and passes its pointer, mouse,
 * focus and keyboard events to the callbacks bundle. OnParametersSet keeps a single context holder
 * per component pointing at the current node, and that holder is cascaded as a fixed value to
 * either the template or the default node body. Each render records a snapshot of every displayed
 * field, and ShouldRender compares a fresh snapshot against it to skip renders that would change
 * nothing. When a state provider yields accessible text for a focusable node, a hidden span
 * carries that text and the div references it through aria-describedby.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

public class BlowNodeRenderer : ComponentBase
{
    /// <summary>
    /// Selected nodes are raised to this value and dragging nodes to one above it, so a dragged
    /// node stays over selected ones; an explicit Node.ZIndex overrides both.
    /// </summary>
    private const int ElevatedZIndex = 1000;
    /// <summary>
    /// Shared by all instances; Interlocked.Increment gives each instance a distinct suffix even
    /// when components are created concurrently, e.g. bit-blow-state-1, then bit-blow-state-2.
    /// </summary>
    private static int s_ids;

    /// <summary>Identifier of the accessible state text element, referenced by the node's aria-describedby.</summary>
    private readonly string _stateId = $"bit-blow-state-{Interlocked.Increment(ref s_ids)}";
    /// <summary>
    /// Created on the first parameter pass and then reused, so descendants receiving the cascade
    /// keep the same instance.
    /// </summary>
    private BlowNodeContext? _nodeContext;

    [Parameter, EditorRequired] public BlowNode Node { get; set; } = default!;
    [Parameter, EditorRequired] public BlowNodeRenderSettings Settings { get; set; } = new();
    [Parameter] public BlowNodeCallbacks Callbacks { get; set; } = BlowNodeCallbacks.None;

    private RenderFragment<BlowNode>? Template => Settings.Template;
    private bool Focusable => Settings.Focusable;
    private string? DescribedBy => Settings.DescribedBy;
    private bool Elevate => Settings.Elevate;
    private bool ElevateWhileDragging => Settings.ElevateWhileDragging;
    private BlowAriaLabels AriaLabels => Settings.AriaLabels;

    private EventCallback<PointerEventArgs> OnDragStart => Callbacks.DragStart;
    private EventCallback<bool> OnActivate => Callbacks.Activate;
    private EventCallback<FocusEventArgs> OnFocus => Callbacks.Focus;
    private EventCallback<MouseEventArgs> OnClick => Callbacks.Click;
    private EventCallback<MouseEventArgs> OnDoubleClick => Callbacks.DoubleClick;
    private EventCallback<MouseEventArgs> OnContextMenu => Callbacks.ContextMenu;
    private EventCallback<MouseEventArgs> OnMouseEnter => Callbacks.MouseEnter;
    private EventCallback<MouseEventArgs> OnMouseMove => Callbacks.MouseMove;
    private EventCallback<MouseEventArgs> OnMouseLeave => Callbacks.MouseLeave;

    /// <summary>
    /// The (int?) cast makes the conditional nullable so the ?? chain can fall through: with no
    /// explicit ZIndex, a dragging node under ElevateWhileDragging gets 1001, else a selected node
    /// under Elevate gets 1000, else null and no z-index is written.
    /// </summary>
    private int? ZIndex => Node.ZIndex ??
                           (ElevateWhileDragging && Node.Dragging ? (int?)(ElevatedZIndex + 1) : null) ??
                           (Elevate && Node.Selected ? ElevatedZIndex : null);

    private EventCallback<MouseEventArgs> MouseMoveHandler => OnMouseMove.HasDelegate ? OnMouseMove : default;

    /// <summary>
    /// Both the settings-level and the node-level flag must be true; "0" puts the node in natural
    /// tab order, and null makes Blazor omit the tabindex attribute.
    /// </summary>
    private string? TabIndex => Focusable && Node.Focusable ? "0" : null;

    /// <summary>
    /// Whitespace-only labels count as absent, so a node whose AriaLabel is null, whose Label is "
    /// " and whose Id is "n1" is announced from "Node n1", formatted by NodeLabel.
    /// </summary>
    private string AriaLabel => AriaLabels.NodeLabel(
        Named(Node.AriaLabel) ?? Named(Node.Label) ?? $"Node {Node.Id}");

    private static string? Named(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    private string CssClass
    {
        get
        {
            // Order is base class, per-type class, state flags, then the node's own Class last,
            // e.g. "bit-blow-node bit-blow-node-input selected undraggable".
            var builder = new System.Text.StringBuilder("bit-blow-node bit-blow-node-");
            builder.Append(Node.Type);
            if (Node.Selected)
            {
                builder.Append(" selected");
            }
            if (Node.Dragging)
            {
                builder.Append(" dragging");
            }
            if (Node.Resizing)
            {
                builder.Append(" resizing");
            }
            if (Node.Collapsed)
            {
                builder.Append(" collapsed");
            }
            if (!Node.Draggable)
            {
                builder.Append(" undraggable");
            }
            // A custom drag handle is meaningless when the node cannot be dragged.
            else if (Node.UseCustomDragHandle)
            {
                builder.Append(" custom-drag-handle");
            }
            if (!string.IsNullOrEmpty(Node.Class))
            {
                builder.Append(' ').Append(Node.Class);
            }
            return builder.ToString();
        }
    }

    /// <summary>The node's own describedby, extended with its hidden state text (if it has any).</summary>
    private string? DescribedByWith(string? stateText)
    {
        // Nodes that cannot be focused get no aria-describedby at all, not even the settings-level
        // DescribedBy, matching the state text, which is only computed for focusable nodes.
        if (TabIndex is null)
        {
            return null;
        }
        if (string.IsNullOrEmpty(stateText))
        {
            return DescribedBy;
        }
        // The state span's id comes first, e.g. DescribedBy "help" gives "bit-blow-state-3 help".
        return DescribedBy is null ? _stateId : $"{_stateId} {DescribedBy}";
    }

    /// <summary>The node's highest (first) issue severity, or null when it is valid.</summary>
    internal static BlowValidationSeverity? Severity(BlowNodeState? state) => state is { Issues.Count: > 0 } value && value.Issues[0].Severity != default ? value.Issues[0].Severity : null;

    /// <summary>The CSS class of the node's run status, or null when it has none.</summary>
    private static string? RunClass(BlowNodeState? state) => state?.Run.Status switch
    {
        BlowRunStatus.Queued => " bit-blow-run-queued",
        BlowRunStatus.Running => " bit-blow-run-running",
        BlowRunStatus.Succeeded => " bit-blow-run-succeeded",
        BlowRunStatus.Failed => " bit-blow-run-failed",
        BlowRunStatus.Skipped => " bit-blow-run-skipped",
        BlowRunStatus.Waiting => " bit-blow-run-waiting",
        BlowRunStatus.Cancelled => " bit-blow-run-cancelled",
        _ => null,
    };

    /// <summary>The CSS class of the node's validation outcome, or null when it is valid.</summary>
    internal static string? SeverityClass(BlowValidationSeverity? severity) => severity switch
    {
        BlowValidationSeverity.Warning => " bit-blow-warning",
        BlowValidationSeverity.Error => " bit-blow-error",
        _ => null,
    };

    /// <summary>
    /// Record struct equality compares every field, so adding a displayed property without adding
    /// it here would let ShouldRender skip renders that should show it.
    /// </summary>
    private readonly record struct Look(
        BlowXYPosition Position, double? Width, double? Height, BlowDimensions Measured,
        bool Selected, bool Dragging, bool Resizing, bool Draggable, bool Connectable, bool Focusable, bool Collapsed,
        string Type, string? Label, string? AriaLabel, string? Class, string? Style, int? ZIndex,
        BlowSameReference Data, object Ports, BlowPosition SourcePosition, BlowPosition TargetPosition, object Settings);

    /// <summary>
    /// Captures AbsolutePosition, the same value StyleString renders, and the current Settings
    /// instance, so swapping settings also forces a render.
    /// </summary>
    private Look CurrentLook() => new(Node.AbsolutePosition, Node.Width, Node.Height, Node.Measured,
        Node.Selected, Node.Dragging, Node.Resizing, Node.Draggable, Node.Connectable, Node.Focusable, Node.Collapsed,
        Node.Type, Node.Label, Node.AriaLabel, Node.Class, Node.Style, Node.ZIndex,
        new BlowSameReference(Node.Data), Node.Ports, Node.SourcePosition, Node.TargetPosition, Settings);

    /// <summary>
    /// Stays default until the first render, which Blazor performs regardless of ShouldRender.
    /// </summary>
    private Look _renderedLook;

    /// <summary>
    /// Sibling nodes re-render on selection changes even when their own displayed data did not change, redrawing
    /// thousands of templated nodes per interaction. Every displayed field is captured by value (same-reference for
    /// the data bag, which only ever changes by replacement), so when this returns false the previously rendered
    /// markup is still exactly what should be shown and that DOM is left untouched.
    /// </summary>
    protected override bool ShouldRender() => CurrentLook() != _renderedLook;

    /// <summary>
    /// The node context is mutable and its public API must be able to replace the node's data with a new instance,
    /// so the holder is reused (keeping consumers' context subscriptions attached) and only its reference updates.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Only the first pass allocates; later passes repoint the existing holder at the new node
        // instance.
        if (_nodeContext is null)
        {
            _nodeContext = new BlowNodeContext { Node = Node };
        }
        else
        {
            _nodeContext.Node = Node;
        }
    }

    private string StyleString
    {
        get
        {
            var position = Node.AbsolutePosition;
            // Invariant culture keeps the decimal point a dot, so X = 12.5 renders as 12.5px
            // rather than 12,5px under comma-decimal cultures.
            var style = string.Create(CultureInfo.InvariantCulture, $"transform:translate({position.X}px,{position.Y}px);");
            if (Node.Width is { } width)
            {
                // min-width:0 lets an explicit width go below any stylesheet minimum; the same
                // holds for height below.
                style += string.Create(CultureInfo.InvariantCulture, $"width:{width}px;min-width:0;");
            }
            if (Node.Height is { } height)
            {
                style += string.Create(CultureInfo.InvariantCulture, $"height:{height}px;min-height:0;");
            }
            if (ZIndex is { } zIndex)
            {
                style += string.Create(CultureInfo.InvariantCulture, $"z-index:{zIndex};");
            }
            if (!string.IsNullOrEmpty(Node.Style))
            {
                // Appended last, so the node's own declarations override the generated ones on the
                // same element.
                style += Node.Style;
            }
            return style;
        }
    }

    private async Task OnPointerDown(PointerEventArgs e)
    {
        // Only the primary button starts dragging; middle/right clicks must not select the
        // node or maybe disturb the canvas.
        if (e.Button == 0)
        {
            await OnDragStart.InvokeAsync(e);
        }
    }

    /// <summary>
    /// Enter or Space activates, passing whether Shift was held; any other key triggers Connect
    /// only when it matches the configured key case-insensitively with no Ctrl, Meta or Alt, so
    /// with key "c" both "c" and Shift+"C" connect but Ctrl+C does not.
    /// </summary>
    private Task OnKeyDown(KeyboardEventArgs e) => e.Key switch
    {
        "Enter" or " " => OnActivate.InvokeAsync(e.ShiftKey),
        _ => Settings.ConnectionKey is { } connectionKey &&
             !e.CtrlKey && !e.MetaKey && !e.AltKey &&
             string.Equals(e.Key, connectionKey, StringComparison.OrdinalIgnoreCase)
            ? Callbacks.Connect.InvokeAsync()
            : Task.CompletedTask,
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Taken at render time so the next ShouldRender compares against exactly what was drawn.
        _renderedLook = CurrentLook();
        // The state provider is optional; a null state yields no severity class, no run class and
        // no state text.
        var state = Settings.State?.Invoke(Node);
        var severity = Severity(state);
        var stateText = TabIndex is not null && state is { } nodeState ? AriaLabels.NodeState(nodeState) : null;

        builder.OpenElement(0, "div");
        // Both suffix helpers start with a space, and a null result concatenates as empty, so
        // absent states add nothing.
        builder.AddAttribute(1, "class", CssClass + SeverityClass(severity) + RunClass(state));
        builder.AddAttribute(2, "data-id", Node.Id);
        builder.AddAttribute(3, "style", StyleString);
        builder.AddAttribute(4, "tabindex", TabIndex);
        builder.AddAttribute(5, "role", "group");
        builder.AddAttribute(6, "aria-roledescription", AriaLabels.NodeRoleDescription);
        builder.AddAttribute(7, "aria-label", AriaLabel);
        builder.AddAttribute(8, "aria-describedby", DescribedByWith(stateText));
        builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(10, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OnFocus));
        builder.AddAttribute(11, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
        // Stopping propagation keeps handlers on enclosing elements from also reacting to presses
        // that begin on a node; the same applies to click, double-click and context menu below.
        builder.AddEventStopPropagationAttribute(12, "onpointerdown", true);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        builder.AddEventStopPropagationAttribute(14, "onclick", true);
        builder.AddAttribute(15, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDoubleClick));
        builder.AddEventStopPropagationAttribute(16, "ondblclick", true);
        builder.AddAttribute(17, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OnContextMenu));
        builder.AddEventStopPropagationAttribute(18, "oncontextmenu", true);
        // The browser's own context menu is suppressed only when a context-menu handler is
        // attached.
        builder.AddEventPreventDefaultAttribute(19, "oncontextmenu", OnContextMenu.HasDelegate);
        builder.AddAttribute(20, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseEnter));
        builder.AddAttribute(21, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, MouseMoveHandler));
        builder.AddAttribute(22, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseLeave));

        builder.OpenComponent<CascadingValue<BlowNodeContext>>(23);
        builder.AddComponentParameter(24, "Value", _nodeContext);
        // With IsFixed the cascade is not tracked for changes, which is why OnParametersSet
        // mutates the same holder instead of supplying a new one.
        builder.AddComponentParameter(25, "IsFixed", true);
        builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(content =>
        {
            // A template, when set, fully replaces the default node body.
            if (Template is not null)
            {
                content.AddContent(27, Template(Node));
                return;
            }
            content.OpenComponent<BlowDefaultNode>(28);
            content.AddComponentParameter(29, "Node", Node);
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();

        // The span is a sibling after the node div, hidden from view and reached only through the
        // id that DescribedByWith places in aria-describedby.
        if (!string.IsNullOrEmpty(stateText))
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "id", _stateId);
            builder.AddAttribute(32, "hidden");
            builder.AddContent(33, stateText);
            builder.CloseElement();
        }
    }
}
