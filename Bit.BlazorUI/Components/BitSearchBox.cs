/*
 * Renders a search input with an icon and, while there is text, a clear button. Typed text lives
 * in _current and is committed to Value through SetValueAsync on change, on Enter, on clear, or as
 * it is typed when Immediate is set, after an optional debounce. A commit raises ValueChanged only
 * when the text differs from Value, and every parameter set resets _current to Value.
 */
namespace Bit.BlazorUI;

/// <summary>A search input with a clear button; updates Value on change, or as typed with Immediate (debounced).</summary>
public class BitSearchBox : BitComponentBase
{
    /// <summary>
    /// Text currently in the input, which can be ahead of Value until it is committed.
    /// </summary>
    private string? _current;
    /// <summary>
    /// Pending debounced commit, cancelled by each newer keystroke, Enter, clear and disposal.
    /// </summary>
    private CancellationTokenSource? _debounce;

    [Parameter] public int DebounceTime { get; set; }
    [Parameter] public bool Immediate { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }
    [Parameter] public System.Linq.Expressions.Expression<Func<string?>>? ValueExpression { get; set; }

    protected override string RootElementClass => "bit-srb";

    protected override void OnParametersSet()
    {
        _current = Value;
        base.OnParametersSet();
    }

    private async Task SetValueAsync(string? value)
    {
        // Skips no-op commits; because Value is updated locally, committing the same text again is
        // also a no-op.
        if (value == Value) return;

        Value = value;
        await ValueChanged.InvokeAsync(value);
    }

    private async Task HandleOnInput(ChangeEventArgs e)
    {
        if (Disabled) return;

        _current = e.Value?.ToString();
        if (Immediate is false) return;

        _debounce?.Cancel();
        // With DebounceTime 300, typing a then b within 300 ms cancels the first wait, so only ab
        // is committed; with 0 or less the text is committed at once.
        var cts = _debounce = new CancellationTokenSource();
        if (DebounceTime > 0)
        {
            try { await Task.Delay(DebounceTime, cts.Token); }
            catch (TaskCanceledException) { return; }
        }
        // Commits _current as it stands when the wait ends.
        await SetValueAsync(_current);
    }

    private async Task HandleOnChange(ChangeEventArgs e)
    {
        if (Disabled) return;

        _current = e.Value?.ToString();
        await SetValueAsync(_current);
    }

    private async Task HandleOnKeyDown(KeyboardEventArgs e)
    {
        if (Disabled) return;

        // Enter commits at once and drops any pending debounced commit.
        if (e.Key == "Enter")
        {
            _debounce?.Cancel();
            await SetValueAsync(_current);
        }
        else if (e.IsPlainEscape())
        {
            // Escape clears the box, as decided by IsPlainEscape.
            await HandleOnClear();
        }
    }

    private async Task HandleOnClear()
    {
        _debounce?.Cancel();
        _current = string.Empty;
        // Clearing commits an empty string, not null.
        await SetValueAsync(string.Empty);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        builder.AddAttribute(8, "role", "search");
        AddIcon(builder, 9, BitIconName.Search, "bit-srb-icn");
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "type", "search");
        builder.AddAttribute(15, "class", "bit-srb-inp");
        builder.AddAttribute(16, "value", _current);
        builder.AddAttribute(17, "placeholder", Placeholder);
        builder.AddAttribute(18, "aria-label", AriaLabel ?? Placeholder);
        builder.AddAttribute(19, "disabled", Disabled);
        builder.AddAttribute(20, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleOnInput));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleOnChange));
        builder.AddAttribute(22, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDown));
        builder.CloseElement();
        // The clear button is rendered only while the input's text passes HasValue.
        if (_current.HasValue())
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "bit-srb-clr");
            builder.AddAttribute(26, "aria-label", "Clear");
            builder.AddAttribute(27, "disabled", Disabled);
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create(this, HandleOnClear));
            AddIcon(builder, 29, BitIconName.Cancel);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override ValueTask DisposeAsync(bool disposing)
    {
        // Cancelling keeps a pending debounced commit from firing after disposal.
        _debounce?.Cancel();
        return base.DisposeAsync(disposing);
    }
}
