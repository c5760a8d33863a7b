using Microsoft.AspNetCore.Components;

namespace Bit.BevTools;

/// <summary>Recursive drill-down view of an inspected value. Expansion is lazy: children
/// are read only when a node is expanded, and cached until the parameters change or a
/// node is toggled.</summary>
public partial class BevToolsValueTree : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public object? Root { get; set; }

    [Parameter, EditorRequired]
    public BevToolsObjectInspector Inspector { get; set; } = null!;

    /// <summary>Top-level label; context says what this value is (State, Properties...).</summary>
    [Parameter]
    public string? Name { get; set; } = "value";

    /// <summary><see cref="Root"/> is only a holder (a tab state object, the options ...):
    /// its properties are rendered directly instead of a level under a useless node.</summary>
    [Parameter]
    public bool ChildrenOnly { get; set; }

    /// <summary>The member <see cref="Root"/> was read from, handed on to the inspector.</summary>
    [Parameter]
    public System.Reflection.MemberInfo? Member { get; set; }

    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<BevToolsInspectedNode>> _children = new(StringComparer.Ordinal);
    private object? _lastRoot;

    private BevToolsInspectedNode Node => Inspector.Describe(Name, Root, "", Member);

    protected override void OnParametersSet()
    {
        _children.Clear();
        // Only a different root object resets which nodes are open; re-rendering with the same
        // instance keeps the user's expansion while cached children are still dropped.
        if (!ReferenceEquals(_lastRoot, Root))
        {
            _lastRoot = Root;
            _expanded.Clear();
            // The empty path is the root's own path.
            if (ChildrenOnly) _expanded.Add(""); // the holder is invisible: open it
        }
    }

    /// <summary>Recursive row renderer. The children of an expanded node are spliced in as
    /// render fragments created by invoking this delegate again, one level deeper.</summary>
    private RenderFragment<(BevToolsInspectedNode Node, int Level)> Render => ctx => builder =>
    {
        var (node, level) = ctx;
        var expanded = _expanded.Contains(node.Path);
        // A flattened root renders no row of its own, and its children stay at the root's level
        // instead of one level deeper.
        var flatten = ChildrenOnly && node.Path.Length == 0;

        if (!flatten)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "bev-vt-row");
            builder.AddAttribute(2, "style", $"padding-left:calc({level} * var(--bev-indent))");
            builder.AddAttribute(3, "title", node.TypeName);
            if (node.IsExpandable)
            {
                builder.OpenElement(4, "span");
                builder.AddAttribute(5, "class", "bev-caret");
                // The lambda captures this node's path, so each caret toggles only its own node.
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create(this, () => Toggle(node.Path)));
                builder.AddContent(7, expanded ? "▾" : "▸");
                builder.CloseElement();
            } else builder.AddMarkupContent(8, """<span class="bev-caret"></span>""");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "bev-vt-name");
            builder.AddContent(11, node.Name);
            builder.AddContent(12, ":");
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n                ");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", $"bev-vt-value bev-k-{node.Kind.ToString().ToLowerInvariant()}");
            builder.AddContent(16, node.Display);
            builder.CloseElement();
            // The type name is shown beside containers only; for other kinds it stays in the row's
            // tooltip.
            if (node.TypeName is not null && node.Kind is BevToolsNodeKind.Object or BevToolsNodeKind.Collection or BevToolsNodeKind.Dictionary)
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "bev-vt-type");
                builder.AddContent(19, node.TypeName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (expanded && node.IsExpandable)
        {
            foreach (var child in ChildrenOf(node.Path))
            {
                // Every child uses the same sequence number, since all come from one loop over
                // this delegate; at level 0 under a flattened root, children get level 0.
                builder.AddContent(20, Render(new(child, flatten ? level : level + 1)));
            }
        }
    };

    /// <summary>
    /// Children are read once per path and cached until the next parameter set or toggle.
    /// </summary>
    private IReadOnlyList<BevToolsInspectedNode> ChildrenOf(string path)
    {
        if (!_children.TryGetValue(path, out var children))
        {
            children = Inspector.Children(Root, path);
            _children[path] = children;
        }
        return children;
    }

    private void Toggle(string path)
    {
        // Dropping every cached child list, not just this path's, means all expanded nodes re-read
        // their children on the next render.
        _children.Clear(); // a node may be new or gone since the last expansion
        // Remove returns false when the path was closed, and then the path is added, so one call
        // flips the state.
        if (!_expanded.Remove(path)) _expanded.Add(path);
    }
}
