namespace Bit.Blow;

/// <summary>
/// Data for one node of the diagram. <see cref="Position"/> is relative to the parent when
/// <see cref="ParentId"/> is set; the canvas fills in the runtime members (measured size, handle
/// bounds, absolute position).
/// </summary>
public class BlowNode
{
    /// <summary>Unique identifier of the node.</summary>
    public required string Id { get; set; }

    /// <summary>The node type; picks the template and the data reader. Default is "default".</summary>
    public string Type { get; set; } = "default";

    /// <summary>The text the default node shows and the screen reader names the node by.</summary>
    public string? Label { get; set; }

    /// <summary>The position, relative to the parent node when there is one.</summary>
    public BlowXYPosition Position { get; set; }

    /// <summary>A fixed width; null keeps the measured width.</summary>
    public double? Width { get; set; }

    /// <summary>A fixed height; null keeps the measured height.</summary>
    public double? Height { get; set; }

    /// <summary>The id of the parent (group) node.</summary>
    public string? ParentId { get; set; }

    /// <summary>Which point of the node <see cref="Position"/> names, as fractions of its size; null keeps the canvas's NodeOrigin.</summary>
    public BlowXYPosition? Origin { get; set; }

    /// <summary>The area the node may be dragged in.</summary>
    public BlowRect? Extent { get; set; }

    /// <summary>Keeps the node inside its parent while dragged.</summary>
    public bool ExtentParent { get; set; }

    /// <summary>Grows the parent when the node is dragged to its edge.</summary>
    public bool ExpandParent { get; set; }

    /// <summary>Side of the default source handle.</summary>
    public BlowPosition SourcePosition { get; set; } = BlowPosition.Bottom;

    /// <summary>Side of the default target handle.</summary>
    public BlowPosition TargetPosition { get; set; } = BlowPosition.Top;

    public bool Hidden { get; set; }
    public bool Collapsed { get; set; }
    public bool Draggable { get; set; } = true;
    public bool Selectable { get; set; } = true;
    public bool Connectable { get; set; } = true;
    public bool Deletable { get; set; } = true;
    public bool Focusable { get; set; } = true;

    /// <summary>Drag only by an element with the drag handle class.</summary>
    public bool UseCustomDragHandle { get; set; }

    public bool Selected { get; set; }

    /// <summary>Overrides the screen reader's name of the node.</summary>
    public string? AriaLabel { get; set; }

    public string? Class { get; set; }
    public string? Style { get; set; }
    public int? ZIndex { get; set; }

    /// <summary>The declared ports (handles) of the node.</summary>
    public List<BlowPort>? Ports { get; set; }

    /// <summary>An arbitrary value stored with the node. Never interpreted.</summary>
    public object? Data { get; set; }

    /// <summary>Set while the user drags the node.</summary>
    public bool Dragging { get; set; }

    /// <summary>Set while the user resizes the node.</summary>
    public bool Resizing { get; set; }

    /// <summary>The rendered size, as measured in the browser.</summary>
    public BlowDimensions Measured { get; set; }

    /// <summary>The measured handles, keyed by <see cref="BlowHandleBounds.Key"/>.</summary>
    public Dictionary<string, BlowHandleBounds> Handles { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The top-left corner in flow coordinates, after nesting and origin.</summary>
    public BlowXYPosition AbsolutePosition { get; set; }

    /// <summary>The fixed size where set, else the measured size.</summary>
    public BlowDimensions EffectiveSize => new(Width ?? Measured.Width, Height ?? Measured.Height);

    /// <summary>The node's rectangle in flow coordinates.</summary>
    public BlowRect GetRect()
    {
        var size = EffectiveSize;
        return new BlowRect(AbsolutePosition.X, AbsolutePosition.Y, size.Width, size.Height);
    }

    /// <summary>The declared port of the given type and id (null and empty ids are the same).</summary>
    public BlowPort? FindPort(BlowHandleType type, string? handleId)
        => Ports?.FirstOrDefault(p => p.Type == type && BlowGraphIndex.SameHandle(p.Id, handleId));

    /// <summary>Returns a copy of this node, its ports and handle bounds, optionally with a new id.</summary>
    public BlowNode Clone(string? newId = null) => new()
    {
        Id = newId ?? Id,
        Type = Type,
        Label = Label,
        Position = Position,
        Width = Width,
        Height = Height,
        ParentId = ParentId,
        Origin = Origin,
        Extent = Extent,
        ExtentParent = ExtentParent,
        ExpandParent = ExpandParent,
        SourcePosition = SourcePosition,
        TargetPosition = TargetPosition,
        Hidden = Hidden,
        Collapsed = Collapsed,
        Draggable = Draggable,
        Selectable = Selectable,
        Connectable = Connectable,
        Deletable = Deletable,
        Focusable = Focusable,
        UseCustomDragHandle = UseCustomDragHandle,
        Selected = Selected,
        AriaLabel = AriaLabel,
        Class = Class,
        Style = Style,
        ZIndex = ZIndex,
        Ports = Ports?.Select(p => p.Clone()).ToList(),
        Data = Data,
        Measured = Measured,
        Handles = new Dictionary<string, BlowHandleBounds>(Handles, StringComparer.Ordinal),
        AbsolutePosition = AbsolutePosition,
    };
}
