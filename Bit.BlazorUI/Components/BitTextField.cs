/*
 * Renders an optional label, then a field group with an optional prefix and an input or, with
 * Multiline, a textarea, then the error message or else the description. Typed text is kept in
 * _current and committed through SetValueAsync on change, on Enter, or as it is typed when
 * Immediate is set, optionally after DebounceTime. A commit trims when Trim is set, and raises
 * ValueChanged then OnChange only when the result differs from Value. Each parameter set resets
 * _current to Value, and disposal cancels any pending debounce.
 */
namespace Bit.BlazorUI;

/// <summary>A labelled text input (or text area) with two-way Value, Immediate/debounced updates and Enter.</summary>
public class BitTextField : BitComponentBase
{
    /// <summary>
    /// Raw, untrimmed text currently in the field, which can be ahead of Value until it is
    /// committed.
    /// </summary>
    private string? _current;
    /// <summary>
    /// Pending debounced commit, cancelled by a newer keystroke, a change event, Enter or disposal.
    /// </summary>
    private CancellationTokenSource? _debounce;

    [Parameter] public string? AutoCapitalize { get; set; }
    [Parameter] public string? AutoComplete { get; set; }
    [Parameter] public bool? AutoCorrect { get; set; }
    [Parameter] public bool AutoFocus { get; set; }
    [Parameter] public BitTextFieldClassStyles? Classes { get; set; }
    [Parameter] public int DebounceTime { get; set; }
    [Parameter] public string? Description { get; set; }
    [Parameter] public string? ErrorMessage { get; set; }
    [Parameter] public bool FullWidth { get; set; }
    /// <summary>Updates Value on every keystroke instead of on change.</summary>
    [Parameter] public bool Immediate { get; set; }
    [Parameter] public Dictionary<string, object>? InputHtmlAttributes { get; set; }
    [Parameter] public BitInputMode? InputMode { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public int? MaxLength { get; set; }
    [Parameter] public bool Multiline { get; set; }
    [Parameter] public EventCallback<string?> OnChange { get; set; }
    [Parameter] public EventCallback<KeyboardEventArgs> OnEnter { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? Prefix { get; set; }
    [Parameter] public int Rows { get; set; } = 3;
    [Parameter] public bool? SpellCheck { get; set; }
    [Parameter] public BitTextFieldClassStyles? Styles { get; set; }
    [Parameter] public bool Trim { get; set; }
    [Parameter] public BitInputType? Type { get; set; }
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }
    [Parameter] public System.Linq.Expressions.Expression<Func<string?>>? ValueExpression { get; set; }

    protected override string RootElementClass => "bit-tfl";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => Join(FullWidth ? "bit-tfl-ful" : null, Multiline ? "bit-tfl-mln" : null, ErrorMessage.HasValue(true) ? "bit-tfl-err" : null));
    }

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void OnParametersSet()
    {
        // Parameter updates overwrite uncommitted text with Value.
        _current = Value;
        base.OnParametersSet();
    }

    private async Task SetValueAsync(string? value)
    {
        // Trimming happens before the comparison, so with Value abc and text "abc  " the trimmed
        // text equals Value and nothing is raised.
        if (Trim) value = value?.Trim();
        if (value == Value) return;

        Value = value;
        // ValueChanged is raised before OnChange, and both get the same value.
        await ValueChanged.InvokeAsync(value);
        await OnChange.InvokeAsync(value);
    }

    private async Task HandleOnInput(ChangeEventArgs e)
    {
        if (Disabled) return;

        _current = e.Value?.ToString();
        if (Immediate is false) return;

        // Without a positive DebounceTime each keystroke commits immediately and no token is
        // created.
        if (DebounceTime <= 0)
        {
            await SetValueAsync(_current);
            return;
        }

        // Each keystroke cancels the previous wait: with DebounceTime 500 and keystrokes 200 ms
        // apart the wait keeps restarting, and only the text present 500 ms after the last
        // keystroke is committed.
        _debounce?.Cancel();
        var cts = _debounce = new CancellationTokenSource();
        try
        {
            await Task.Delay(DebounceTime, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        await SetValueAsync(_current);
    }

    private async Task HandleOnChange(ChangeEventArgs e)
    {
        if (Disabled) return;

        _current = e.Value?.ToString();
        // A change event commits at once, so any pending debounced commit is dropped.
        _debounce?.Cancel();
        await SetValueAsync(_current);
    }

    private async Task HandleOnKeyDown(KeyboardEventArgs e)
    {
        // Only Enter acts; in a multiline field Shift+Enter is left alone so it can insert a line
        // break.
        if (Disabled || e.Key != "Enter" || (Multiline && e.ShiftKey)) return;

        _debounce?.Cancel();
        await SetValueAsync(_current);
        // OnEnter is raised after the commit, even when the value did not change.
        await OnEnter.InvokeAsync(e);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The input id is derived from _Id, and the label's for attribute points at it.
        var inputId = $"{_Id}-input";
        OpenRoot(builder);
        if (Label.HasValue(true))
        {
            builder.OpenElement(8, "label");
            builder.AddAttribute(9, "for", inputId);
            builder.AddAttribute(10, "class", Join("bit-tfl-lbl", Classes?.Label));
            builder.AddContent(11, Label);
            builder.CloseElement();
        }
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", Join("bit-tfl-fgp", Classes?.FieldGroup));
        if (Prefix.HasValue(true))
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", Join("bit-tfl-pre", Classes?.Prefix));
            builder.AddContent(16, Prefix);
            builder.CloseElement();
        }
        builder.OpenElement(17, Multiline ? "textarea" : "input");
        // Added before the component's own attributes; Blazor lets a later attribute of the same
        // name win, so id, class, value and the others override same-named entries here.
        builder.AddMultipleAttributes(18, InputHtmlAttributes!);
        builder.AddAttribute(19, "id", inputId);
        builder.AddAttribute(20, "class", Join("bit-tfl-inp", Classes?.Input));
        builder.AddAttribute(21, "style", Styles?.Input);
        if (Multiline) builder.AddAttribute(22, "rows", Rows);
        else builder.AddAttribute(23, "type", (Type ?? BitInputType.Text).ToString().ToLowerInvariant());
        builder.AddAttribute(24, "value", _current);
        builder.AddAttribute(25, "placeholder", Placeholder);
        builder.AddAttribute(26, "maxlength", MaxLength);
        builder.AddAttribute(27, "inputmode", InputMode is { } m ? m.ToString().ToLowerInvariant() : null);
        builder.AddAttribute(28, "autocomplete", AutoComplete);
        builder.AddAttribute(29, "autocapitalize", AutoCapitalize);
        // Nullable flags map to on/off and true/false, and null leaves the attribute out.
        builder.AddAttribute(30, "autocorrect", AutoCorrect is { } ac ? (ac ? "on" : "off") : null);
        builder.AddAttribute(31, "spellcheck", SpellCheck is { } sc ? (sc ? "true" : "false") : null);
        builder.AddAttribute(32, "autofocus", AutoFocus);
        builder.AddAttribute(33, "disabled", Disabled);
        builder.AddAttribute(34, "tabindex", TabIndex);
        // A visible label already names the field, so AriaLabel is used only without one.
        builder.AddAttribute(35, "aria-label", Label.HasValue(true) ? null : AriaLabel);
        builder.AddAttribute(36, "aria-invalid", ErrorMessage.HasValue(true) ? "true" : null);
        // Points at the message div below whenever that div is rendered.
        builder.AddAttribute(37, "aria-describedby", ErrorMessage.HasValue(true) || Description.HasValue(true) ? $"{_Id}-desc" : null);
        builder.AddAttribute(38, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleOnInput));
        builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleOnChange));
        builder.AddAttribute(40, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDown));
        builder.CloseElement();
        builder.CloseElement();
        // The error message replaces the description when both are set, and only the error gets
        // role alert.
        if (ErrorMessage.HasValue(true) || Description.HasValue(true))
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "id", $"{_Id}-desc");
            builder.AddAttribute(43, "class", ErrorMessage.HasValue(true) ? Join("bit-tfl-ems", Classes?.ErrorMessage) : Join("bit-tfl-dsc", Classes?.Description));
            builder.AddAttribute(44, "role", ErrorMessage.HasValue(true) ? "alert" : null);
            builder.AddContent(45, ErrorMessage.HasValue(true) ? ErrorMessage : Description);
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

/// <summary>
/// Per-part class names or inline styles; BitTextField reads Root, Label, FieldGroup, Prefix,
/// Input, ErrorMessage and Description from Classes, and Root and Input from Styles.
/// </summary>
public class BitTextFieldClassStyles
{
    public string? Root { get; set; }
    public string? Focused { get; set; }
    public string? InputWrapper { get; set; }
    public string? Label { get; set; }
    public string? FieldGroup { get; set; }
    public string? PrefixContainer { get; set; }
    public string? Prefix { get; set; }
    public string? Input { get; set; }
    public string? Loading { get; set; }
    public string? Spinner { get; set; }
    public string? RevealPassword { get; set; }
    public string? RevealPasswordIconContainer { get; set; }
    public string? RevealPasswordIcon { get; set; }
    public string? ClearButton { get; set; }
    public string? ClearButtonIcon { get; set; }
    public string? Icon { get; set; }
    public string? IconButton { get; set; }
    public string? SuffixContainer { get; set; }
    public string? Suffix { get; set; }
    public string? ErrorMessageContainer { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Footer { get; set; }
    public string? DescriptionContainer { get; set; }
    public string? Description { get; set; }
    public string? Count { get; set; }
    public string? GhostTextWrapper { get; set; }
    public string? GhostTextOverlay { get; set; }
}
