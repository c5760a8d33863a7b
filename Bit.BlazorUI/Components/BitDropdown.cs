/*
 * Renders a native select whose option values are indexes into Options, the BitDropdownItem
 * entries of Items. HandleOnChange maps the submitted indexes back to items and drops disabled
 * ones. In single mode it sets Value and raises ValueChanged and OnChange; in multi mode it
 * replaces Values and raises ValuesChanged. IsSelected checks Value or Values, depending on mode,
 * both to mark options and to decide whether the placeholder is needed.
 */
namespace Bit.BlazorUI;

/// <summary>A labelled select (single or multiple) over items of <see cref="BitDropdownItem{TValue}"/>.</summary>
public class BitDropdown<TItem, TValue> : BitComponentBase where TItem : class
{
    [Parameter] public BitDropdownClassStyles? Classes { get; set; }
    [Parameter] public bool FitWidth { get; set; }
    [Parameter] public ICollection<TItem>? Items { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool MultiSelect { get; set; }
    [Parameter] public EventCallback<TValue?> OnChange { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public BitDropdownClassStyles? Styles { get; set; }
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue?> ValueChanged { get; set; }
    [Parameter] public System.Linq.Expressions.Expression<Func<TValue?>>? ValueExpression { get; set; }
    [Parameter] public IEnumerable<TValue?>? Values { get; set; }
    [Parameter] public EventCallback<IEnumerable<TValue?>> ValuesChanged { get; set; }

    protected override string RootElementClass => "bit-drp";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root).Register(() => FitWidth ? "bit-drp-fit" : null);
    }

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    /// <summary>
    /// OfType drops items of other types, and the list is rebuilt on each access. Render and change
    /// handling each take their own copy, and indexes refer to that filtered order.
    /// </summary>
    private List<BitDropdownItem<TValue>> Options => Items?.OfType<BitDropdownItem<TValue>>().ToList() ?? [];

    /// <summary>
    /// Both modes compare with the default equality of TValue, so values count as the same when
    /// they are equal rather than only when they are the same object.
    /// </summary>
    private bool IsSelected(BitDropdownItem<TValue> item)
        => MultiSelect ? Values?.Contains(item.Value) is true : EqualityComparer<TValue?>.Default.Equals(item.Value, Value);

    private async Task HandleOnChange(ChangeEventArgs e)
    {
        if (Disabled) return;

        var options = Options;
        // A multiple select delivers a string array and a single select a single value. Each
        // string must parse as an in-range index: with three options, "2" picks the third item,
        // while "" from the placeholder or "5" picks nothing.
        var picked = (e.Value switch
        {
            string[] many => many,
            null => [],
            var one => [one.ToString()!]
        }).Select(v => int.TryParse(v, out var i) && i >= 0 && i < options.Count ? options[i] : null)
          .Where(o => o is not null && o.IsEnabled)
          .ToList();

        if (MultiSelect)
        {
            // In multi mode the new list replaces Values even when it is empty, so deselecting
            // everything is reported.
            Values = picked.Select(o => o!.Value).ToList();
            await ValuesChanged.InvokeAsync(Values);
            return;
        }

        // An empty pick, such as the placeholder, leaves Value unchanged and raises no event.
        if (picked.Count == 0) return;

        Value = picked[0]!.Value;
        await ValueChanged.InvokeAsync(Value);
        await OnChange.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var selectId = $"{_Id}-select";
        var options = Options;
        OpenRoot(builder);
        if (Label.HasValue(true))
        {
            builder.OpenElement(8, "label");
            builder.AddAttribute(9, "for", selectId);
            builder.AddAttribute(10, "class", Join("bit-drp-lbl", Classes?.Label));
            builder.AddContent(11, Label);
            builder.CloseElement();
        }
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "id", selectId);
        builder.AddAttribute(14, "class", "bit-drp-sel");
        builder.AddAttribute(15, "multiple", MultiSelect);
        builder.AddAttribute(16, "disabled", Disabled);
        // A visible label already names the select through its for attribute, so aria-label is
        // added only without one.
        builder.AddAttribute(17, "aria-label", Label.HasValue(true) ? null : AriaLabel);
        builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleOnChange));
        // The placeholder appears only in single mode when no option matches Value. It is disabled
        // and selected, so it shows but cannot be picked again.
        if (MultiSelect is false && options.Any(IsSelected) is false)
        {
            builder.OpenElement(19, "option");
            builder.AddAttribute(20, "value", "");
            builder.AddAttribute(21, "disabled", true);
            builder.AddAttribute(22, "selected", true);
            builder.AddContent(23, Placeholder);
            builder.CloseElement();
        }
        for (var i = 0; i < options.Count; i++)
        {
            builder.OpenElement(24, "option");
            // The invariant culture keeps the index text in the plain digits that int.TryParse
            // reads back in HandleOnChange.
            builder.AddAttribute(25, "value", i.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(26, "selected", IsSelected(options[i]));
            builder.AddAttribute(27, "disabled", options[i].IsEnabled is false);
            builder.AddContent(28, options[i].Text);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}

public class BitDropdownItem<TValue>
{
    public bool IsEnabled { get; set; } = true;
    public string? Text { get; set; }
    public TValue? Value { get; set; }
}

public class BitDropdownClassStyles
{
    public string? Root { get; set; }
    public string? Label { get; set; }
}
