/*
 * Renders tabs from child item components, which register with the pivot through a cascading
 * value. The pivot draws the tab buttons and decides which item is selected. Each item renders its
 * own panel only while it is the selected one. Tabs and panels are linked by ids built from each
 * item's position in the list. Clicking a tab sets SelectedKey locally and raises
 * SelectedKeyChanged.
 */
namespace Bit.BlazorUI;

/// <summary>Tabs: a tab list of the BitPivotItem children and the selected item's content.</summary>
public class BitPivot : BitComponentBase
{
    /// <summary>
    /// Registration order sets the tab order and the index used in tab and panel ids.
    /// </summary>
    private readonly List<BitPivotItem> _items = [];

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitPivotOverflowBehavior? OverflowBehavior { get; set; }
    [Parameter] public string? SelectedKey { get; set; }
    [Parameter] public EventCallback<string> SelectedKeyChanged { get; set; }

    protected override string RootElementClass => "bit-pvt";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => OverflowBehavior == BitPivotOverflowBehavior.Scroll ? "bit-pvt-scr" : null);

    internal void Register(BitPivotItem item)
    {
        _items.Add(item);
        StateHasChanged();
    }

    internal void Unregister(BitPivotItem item)
    {
        _items.Remove(item);
        if (IsDisposed is false) StateHasChanged();
    }

    /// <summary>
    /// Called by an item whose header text, icon or key has changed, because the pivot draws those
    /// headers.
    /// </summary>
    internal void Refresh() => StateHasChanged();

    /// <summary>
    /// The first item whose key equals SelectedKey wins, otherwise the first item, otherwise null
    /// when there are no items. With SelectedKey null, the first item with a null key is chosen:
    /// for keys "a" and null, that is the second item.
    /// </summary>
    private BitPivotItem? Selected => _items.FirstOrDefault(i => i.Key == SelectedKey) ?? _items.FirstOrDefault();

    private async Task SelectAsync(BitPivotItem item)
    {
        // A click on the selected tab, or on any tab while disabled, changes nothing and raises
        // nothing.
        if (Disabled || item == Selected) return;

        SelectedKey = item.Key;
        await SelectedKeyChanged.InvokeAsync(item.Key);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var selected = Selected;
        OpenRoot(builder);
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "role", "tablist");
        builder.AddAttribute(10, "class", "bit-pvt-hdr");
        foreach (var item in _items)
        {
            builder.OpenElement(11, "button");
            builder.SetKey(item);
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "role", "tab");
            builder.AddAttribute(14, "id", TabId(item));
            builder.AddAttribute(15, "class", Join("bit-pvt-tab", item == selected ? "bit-pvt-sel" : null));
            builder.AddAttribute(16, "aria-selected", item == selected ? "true" : "false");
            builder.AddAttribute(17, "aria-controls", PanelId(item));
            builder.AddAttribute(18, "disabled", Disabled);
            // Each iteration captures its own item, so every button selects its own tab.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create(this, () => SelectAsync(item)));
            AddIcon(builder, 20, item.IconName);
            builder.OpenElement(24, "span");
            builder.AddContent(25, item.HeaderText);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Items render after the tab list, so the selected item's panel appears below the tabs.
        builder.OpenComponent<CascadingValue<BitPivot>>(26);
        builder.AddComponentParameter(27, "Value", this);
        builder.AddComponentParameter(28, "IsFixed", true);
        builder.AddComponentParameter(29, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    internal bool IsSelected(BitPivotItem item) => item == Selected;

    /// <summary>
    /// Ids follow list positions, so removing an item renumbers the ones after it, and an
    /// unregistered item gets index -1.
    /// </summary>
    internal string TabId(BitPivotItem item) => $"{_Id}-tab-{_items.IndexOf(item)}";

    internal string PanelId(BitPivotItem item) => $"{_Id}-panel-{_items.IndexOf(item)}";
}

/// <summary>A tab of a <see cref="BitPivot"/>; it renders its content while it is the selected one.</summary>
public class BitPivotItem : ComponentBase, IDisposable
{
    /// <summary>
    /// Snapshot of header text, icon name and key, used to detect header changes.
    /// </summary>
    private (string?, string?, string?) _header;

    [CascadingParameter] public BitPivot? Pivot { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? HeaderText { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public string? Key { get; set; }

    protected override void OnInitialized()
    {
        // The snapshot is taken before registering, so the first OnParametersSet finds no change
        // and skips an extra refresh.
        _header = (HeaderText, IconName, Key);
        Pivot?.Register(this);
    }

    protected override void OnParametersSet()
    {
        // The pivot draws the tab headers, so it redraws when a header changes.
        if (_header != (HeaderText, IconName, Key))
        {
            _header = (HeaderText, IconName, Key);
            Pivot?.Refresh();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing outside a pivot or while another tab is selected, which discards the
        // content of unselected tabs.
        if (Pivot is null || Pivot.IsSelected(this) is false) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Pivot.PanelId(this));
        builder.AddAttribute(2, "role", "tabpanel");
        builder.AddAttribute(3, "class", "bit-pvt-pnl");
        builder.AddAttribute(4, "aria-labelledby", Pivot.TabId(this));
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
    }

    public void Dispose() => Pivot?.Unregister(this);
}
