/*
 * Renders a radio group from the Items parameter followed by the BitChoiceGroupOption children
 * that registered through the cascaded parent interface. Each render recomputes every item's
 * IsSelected from Value. It draws one labelled native radio per item, all sharing a name.
 * Selecting an enabled item updates Value and then raises ValueChanged and OnChange. Option
 * components render no markup of their own, and the group draws them.
 */
namespace Bit.BlazorUI;

/// <summary>What the choice group reads from and writes to its items.</summary>
public interface IBitChoiceGroupItem<TValue>
{
    string? IconName { get; }
    bool IsEnabled { get; }
    bool IsSelected { get; set; }
    string? Text { get; }
    TValue? Value { get; }
}

/// <summary>The group the <see cref="BitChoiceGroupOption{TValue}"/> children join.</summary>
public interface IBitChoiceGroupParent<TValue>
{
    void RegisterOption(BitChoiceGroupOption<TValue> option);
    void UnregisterOption(BitChoiceGroupOption<TValue> option);
}

/// <summary>A radio group: one value out of the given Items or the BitChoiceGroupOption children.</summary>
public class BitChoiceGroup<TItem, TValue> : BitComponentBase, IBitChoiceGroupParent<TValue> where TItem : class
{
    private readonly List<BitChoiceGroupOption<TValue>> _options = [];

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public TValue? DefaultValue { get; set; }
    [Parameter] public string? Description { get; set; }
    [Parameter] public bool FullWidth { get; set; }
    [Parameter] public bool Horizontal { get; set; }
    [Parameter] public RenderFragment<TItem>? ItemLabelTemplate { get; set; }
    [Parameter] public IEnumerable<TItem>? Items { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool NoCircle { get; set; }
    [Parameter] public EventCallback<TValue?> OnChange { get; set; }
    [Parameter] public RenderFragment? Options { get; set; }
    [Parameter] public bool Reversed { get; set; }
    [Parameter] public BitSize? Size { get; set; }
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue?> ValueChanged { get; set; }
    [Parameter] public System.Linq.Expressions.Expression<Func<TValue?>>? ValueExpression { get; set; }
    [Parameter] public BitVariant? Variant { get; set; }

    protected override string RootElementClass => "bit-chg";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Variant is { } v ? $"bit-chg-{Lower(v)}" : null)
                    .Register(() => Size is { } s ? $"bit-chg-{Lower(s)}" : null)
                    .Register(() => Join(Horizontal ? "bit-chg-hrz" : null, FullWidth ? "bit-chg-ful" : null,
                                         NoCircle ? "bit-chg-ncr" : null, Reversed ? "bit-chg-rvs" : null));
    }

    protected override void OnInitialized()
    {
        // DefaultValue only seeds Value at initialization, and only when Value is not reported as
        // set by markup.
        if (DefaultValue is not null && IsSetByMarkup(nameof(Value)) is false) Value = DefaultValue;
        base.OnInitialized();
    }

    public void RegisterOption(BitChoiceGroupOption<TValue> option)
    {
        _options.Add(option);
        // An option registering after the group rendered needs a re-render to appear in the list.
        StateHasChanged();
    }

    public void UnregisterOption(BitChoiceGroupOption<TValue> option)
    {
        _options.Remove(option);
        if (IsDisposed is false) StateHasChanged();
    }

    /// <summary>
    /// Items come first, then registered options in registration order. Options are only included
    /// when they are instances of TItem.
    /// </summary>
    private List<TItem> AllItems => [.. Items ?? [], .. _options.OfType<TItem>()];

    private async Task Select(IBitChoiceGroupItem<TValue> item)
    {
        if (Disabled || item.IsEnabled is false) return;

        // Value is set before both callbacks, which fire in order: ValueChanged, then OnChange.
        Value = item.Value;
        await ValueChanged.InvokeAsync(Value);
        await OnChange.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        builder.AddAttribute(8, "role", "radiogroup");
        builder.AddAttribute(9, "aria-labelledby", Label.HasValue(true) ? $"{_Id}-label" : null);
        builder.AddAttribute(10, "aria-disabled", Disabled ? "true" : null);
        if (Label.HasValue(true))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "id", $"{_Id}-label");
            builder.AddAttribute(13, "class", "bit-chg-lbl");
            builder.AddContent(14, Label);
            builder.CloseElement();
        }
        if (Description.HasValue(true))
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "bit-chg-dsc");
            builder.AddContent(17, Description);
            builder.CloseElement();
        }

        // Cascading the interface rather than the group type lets options, which know only TValue,
        // find the group whatever TItem is.
        builder.OpenComponent<CascadingValue<IBitChoiceGroupParent<TValue>>>(18);
        builder.AddComponentParameter(19, "Value", this);
        builder.AddComponentParameter(20, "IsFixed", true);
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(0, ChildContent);
            b.AddContent(1, Options);
        }));
        builder.CloseComponent();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "bit-chg-cnt");
        var index = 0;
        foreach (var item in AllItems)
        {
            // Items that do not implement the item interface are skipped and do not consume an
            // index.
            if (item is not IBitChoiceGroupItem<TValue> choice) continue;

            // IsSelected is written onto the caller's own item objects on every render. A null
            // Value never selects anything, even an item whose value is null.
            choice.IsSelected = EqualityComparer<TValue?>.Default.Equals(choice.Value, Value) && Value is not null;
            // Ids come from the index of rendered choices, so they shift when an earlier item is
            // added or removed.
            var inputId = $"{_Id}-{index++}";
            builder.OpenElement(24, "label");
            // Keying by the item keeps each label's DOM tied to its object across reorders. Blazor
            // throws if the same item appears twice.
            builder.SetKey(item);
            builder.AddAttribute(25, "for", inputId);
            builder.AddAttribute(26, "class", Join("bit-chg-itm", choice.IsSelected ? "bit-chg-sel" : null, choice.IsEnabled ? null : "bit-dis"));
            builder.OpenElement(27, "input");
            builder.AddAttribute(28, "id", inputId);
            builder.AddAttribute(29, "type", "radio");
            // A shared name makes the browser keep a single radio checked within this group.
            builder.AddAttribute(30, "name", _Id);
            builder.AddAttribute(31, "checked", choice.IsSelected);
            builder.AddAttribute(32, "disabled", Disabled || choice.IsEnabled is false);
            // The foreach variable is fresh per iteration, so each handler selects its own item.
            builder.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Select(choice)));
            builder.CloseElement();
            if (ItemLabelTemplate is not null)
            {
                builder.AddContent(34, ItemLabelTemplate(item));
            }
            else
            {
                // The text span starts at sequence 39, leaving 35–38 for the icon.
                AddIcon(builder, 35, choice.IconName, "bit-chg-icn");
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "bit-chg-txt");
                builder.AddContent(41, choice.Text);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>An item of <see cref="BitChoiceGroup{TItem, TValue}.Items"/>.</summary>
public class BitChoiceGroupItem<TValue> : IBitChoiceGroupItem<TValue>
{
    public string? IconName { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsSelected { get; set; }
    public string? Text { get; set; }
    public TValue? Value { get; set; }
}

/// <summary>An option given as a child of a <see cref="BitChoiceGroup{TItem, TValue}"/>.</summary>
public class BitChoiceGroupOption<TValue> : ComponentBase, IBitChoiceGroupItem<TValue>, IDisposable
{
    [CascadingParameter] public IBitChoiceGroupParent<TValue>? Parent { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public bool IsEnabled { get; set; } = true;
    public bool IsSelected { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public TValue? Value { get; set; }

    /// <summary>
    /// The option registers with the group on initialization and unregisters on disposal. With no
    /// render logic of its own, it contributes markup only through the group.
    /// </summary>
    protected override void OnInitialized() => Parent?.RegisterOption(this);

    public void Dispose() => Parent?.UnregisterOption(this);
}
