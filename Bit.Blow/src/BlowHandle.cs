/*
 * A node's connection handle reads its node and the canvas context from cascading values and
 * derives its enabled, limit, hover and validation state from the context on each render. Pointer
 * presses, releases, enters and leaves are passed to context methods that start, complete and
 * hover connections. When the handle sets a validator, a connect callback, a data type or a
 * connection limit, it registers these with the context under a key built from node id, type and
 * handle id. It re-registers on each parameter set, drops the old key when the key changes and
 * unregisters on dispose. The graph and connection version numbers arrive as cascading values, so
 * their changes make it re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

/// <summary>
/// A connection handle on a node. Starts connections, accepts drops and shows the
/// connection and validation state.
/// </summary>
public class BlowHandle : ComponentBase, IDisposable
{
    /// <summary>
    /// The key and registration are set and cleared together; null means nothing is registered with
    /// the context.
    /// </summary>
    private string? _registeredKey;
    private BlowHandleRegistration? _registration;

    [CascadingParameter]
    private BlowNodeContext NodeContext { get; set; } = default!;

    [CascadingParameter(Name = "Bit.Blow.Context")]
    private IBlowContext Flow { get; set; } = default!;

    [CascadingParameter(Name = "Bit.Blow.GraphVersion")]
    private int GraphVersion { get; set; }

    [CascadingParameter(Name = "Bit.Blow.ConnectionVersion")]
    private int ConnectionVersion { get; set; }

    [Parameter]
    public BlowHandleType Type { get; set; }

    [Parameter]
    public string? Id { get; set; }

    [Parameter]
    public EventCallback<BlowConnection> OnConnect { get; set; }

    [Parameter]
    public Func<BlowConnection, bool>? IsValidConnection { get; set; }

    [Parameter]
    public string? DataType { get; set; }

    [Parameter]
    public int? MaxConnections { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    [Parameter]
    public BlowPosition Position { get; set; } = BlowPosition.Bottom;

    [Parameter]
    public bool IsConnectable { get; set; } = true;

    [Parameter]
    public bool IsConnectableStart { get; set; } = true;

    [Parameter]
    public bool IsConnectableEnd { get; set; } = true;

    /// <summary>
    /// Outside a canvas or node both cascading values are null; every state then reads as disabled
    /// and every handler returns early.
    /// </summary>
    private bool Attached => Flow != null && NodeContext != null;

    private BlowNode Node => NodeContext.Node;

    private string NodeId => Node.Id;

    private string PositionClass => Position.ToString().ToLowerInvariant();

    private string TypeClass => Type.ToString().ToLowerInvariant();

    /// <summary>
    /// Connecting requires the handle, its node and the whole canvas all to allow it.
    /// </summary>
    private bool Enabled => Attached && IsConnectable && Node.Connectable && Flow.NodesConnectable;

    private bool AtLimit => Attached && Flow.IsHandleAtLimit(NodeId, Id, Type);

    private bool CanStart => Enabled && IsConnectableStart && !AtLimit;

    private BlowPort? Port => Attached ? Node.FindPort(Type, Id) : null;

    /// <summary>
    /// An explicit DataType takes precedence over the port's type.
    /// </summary>
    private string? EffectiveDataType => DataType ?? Port?.DataType;

    /// <summary>
    /// Drops are routed by AcceptsDrops, so the limit here only affects the connectable class; a
    /// release on a full handle still reaches CompleteConnection.
    /// </summary>
    private bool CanEnd => AcceptsDrops && !AtLimit;

    private bool AcceptsDrops => Enabled && IsConnectableEnd;

    private string? ValidationClass
    {
        get
        {
            if (!Attached)
            {
                return null;
            }
            return Flow.ValidationSeverityAt(NodeId, Type, Id) switch
            {
                BlowValidationSeverity.Warning => "bit-blow-handle-warning",
                BlowValidationSeverity.Error => "bit-blow-handle-error",
                _ => null
            };
        }
    }

    private string StateClass
    {
        get
        {
            // These states appear only during a connection drag; being the source outranks both
            // valid and invalid.
            if (!Attached || !Flow.IsConnecting)
            {
                return string.Empty;
            }
            if (Flow.IsConnectionSource(NodeId, Id, Type))
            {
                return "bit-blow-handle-connectingfrom";
            }
            if (AcceptsDrops && Flow.IsValidConnectionTarget(NodeId, Id, Type))
            {
                return "bit-blow-handle-valid";
            }
            return "bit-blow-handle-invalid";
        }
    }

    /// <summary>
    /// A real callback is built only while connecting; otherwise an empty one without a delegate is
    /// returned.
    /// </summary>
    private EventCallback<PointerEventArgs> PointerEnterHandler
    {
        get
        {
            if (!Attached || !Flow.IsConnecting)
            {
                return default;
            }
            return EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerEnter);
        }
    }

    private EventCallback<PointerEventArgs> PointerLeaveHandler
    {
        get
        {
            if (!Attached || !Flow.IsConnecting)
            {
                return default;
            }
            return EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerLeave);
        }
    }

    /// <summary>
    /// Only the primary button is handled.
    /// </summary>
    private void OnPointerDown(PointerEventArgs e)
    {
        if (!Attached || e.Button != 0)
        {
            return;
        }
        Flow.PointerPressed();
        // In click-to-connect mode, a press during a connection completes it here if drops are
        // accepted, and never starts a new connection from this handle.
        if (Flow.ConnectOnClick && Flow.IsConnecting)
        {
            if (AcceptsDrops)
            {
                Complete();
            }
            return;
        }
        if (CanStart)
        {
            Flow.StartConnection(NodeId, Id, Type, Position, e.PointerId, e.ClientX, e.ClientY);
        }
    }

    private void OnPointerUp(PointerEventArgs e)
    {
        // In click mode completion happens on press, so the release is ignored.
        if (!Attached || Flow.ConnectOnClick || !AcceptsDrops)
        {
            return;
        }
        Complete();
    }

    private void Complete()
    {
        Flow.CompleteConnection(NodeId, Id, Type);
    }

    private void OnPointerEnter(PointerEventArgs e)
    {
        if (Attached && Flow.IsConnecting)
        {
            Flow.SetConnectionHover(NodeId, Id, Type, true);
        }
    }

    private void OnPointerLeave(PointerEventArgs e)
    {
        if (Attached && Flow.IsConnecting)
        {
            Flow.SetConnectionHover(NodeId, Id, Type, false);
        }
    }

    protected override void OnParametersSet()
    {
        if (Flow == null || NodeContext == null)
        {
            return;
        }
        // A handle with none of the four rules set needs no registration, so its key is null.
        var key = IsValidConnection is null && !OnConnect.HasDelegate && DataType == null && !MaxConnections.HasValue
            ? null
            : BlowHandleRegistration.Key(NodeId, Type, Id);
        var previous = _registeredKey;
        // When the key changes or becomes null, the old registration is removed under the old key
        // first.
        if (previous != null && previous != key)
        {
            if (_registration != null)
            {
                Flow.UnregisterHandle(previous, _registration);
            }
            _registeredKey = null;
            _registration = null;
        }
        if (key == null)
        {
            return;
        }
        _registeredKey = key;
        // A fresh registration is built on every parameter set. When the key is unchanged, the old
        // one is not unregistered first; the new one is registered under the same key.
        _registration = new BlowHandleRegistration
        {
            IsValidConnection = IsValidConnection,
            OnConnect = OnConnect,
            DataType = DataType,
            MaxConnections = MaxConnections
        };
        Flow.RegisterHandle(key, _registration);
    }

    public void Dispose()
    {
        var key = _registeredKey;
        if (key != null && _registration != null)
        {
            // The null-conditional covers a handle that was disposed without ever receiving the
            // context.
            Flow?.UnregisterHandle(key, _registration);
        }
        _registeredKey = null;
        _registration = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The connectable class appears if either starting or ending is possible; null parts leave
        // only extra spaces.
        __builder.AddAttribute(1, "class", $"bit-blow-handle bit-blow-handle-{PositionClass} {TypeClass} {(CanStart || CanEnd ? "connectable" : null)} {StateClass} {ValidationClass} {Class}");
        __builder.AddAttribute(2, "data-id", Attached ? NodeId : null);
        __builder.AddAttribute(3, "data-handle-id", Id ?? string.Empty);
        __builder.AddAttribute(4, "data-handle-type", TypeClass);
        __builder.AddAttribute(5, "data-handle-pos", PositionClass);
        // A null value omits the attribute, so it is written as "false" only when drops are
        // refused.
        __builder.AddAttribute(6, "data-connectable-end", AcceptsDrops ? null : "false");
        __builder.AddAttribute(7, "data-port-type", EffectiveDataType);
        __builder.AddAttribute(8, "title", Port?.Label);
        __builder.AddAttribute(9, "style", Style);
        __builder.AddAttribute(10, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
        // Stopping propagation keeps ancestor elements such as the pane from also handling presses
        // and releases on the handle.
        __builder.AddEventStopPropagationAttribute(11, "onpointerdown", true);
        __builder.AddAttribute(12, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerUp));
        __builder.AddEventStopPropagationAttribute(13, "onpointerup", true);
        __builder.AddAttribute(14, "onpointerenter", EventCallback.Factory.Create<PointerEventArgs>(this, PointerEnterHandler));
        __builder.AddAttribute(15, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, PointerLeaveHandler));
        __builder.CloseElement();
    }
}
