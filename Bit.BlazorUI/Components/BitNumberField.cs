/*
 * Renders a numeric input with increment and decrement buttons, bound to a value of any numeric
 * type. Typed changes and button clicks both go through SetValueAsync. SetValueAsync clamps the
 * value between Min and Max, converts it to TValue, stores it and raises ValueChanged. Min, Max
 * and Step are strings read with the invariant culture, and a missing or unreadable one is treated
 * as absent.
 */
namespace Bit.BlazorUI;

/// <summary>A number input with increment/decrement buttons that keeps its value within Min and Max.</summary>
public class BitNumberField<TValue> : BitComponentBase
{
    [Parameter] public string? Label { get; set; }
    [Parameter] public string? Max { get; set; }
    [Parameter] public string? Min { get; set; }
    [Parameter] public BitSpinButtonMode? Mode { get; set; }
    [Parameter] public string? Step { get; set; }
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue?> ValueChanged { get; set; }
    [Parameter] public System.Linq.Expressions.Expression<Func<TValue?>>? ValueExpression { get; set; }

    protected override string RootElementClass => "bit-nfl";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Mode is { } m ? $"bit-nfl-{Lower(m)}" : null);

    private static double? Parse(string? text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Step defaults to 1, and "0.5" gives steps of 0.5.
    /// </summary>
    private double StepValue => Parse(Step) ?? 1;

    /// <summary>
    /// A null value counts as 0, so the first increment of an empty field yields StepValue,
    /// clamped.
    /// </summary>
    private double Current => Value is null ? 0 : Convert.ToDouble(Value, CultureInfo.InvariantCulture);

    /// <summary>The value clamped to Min..Max and rounded to what TValue holds.</summary>
    private TValue Normalize(double value)
    {
        // Min is applied before Max, so when they cross Max wins: with Min "10" and Max "5", a
        // value of 7 becomes 10 and then 5.
        if (Parse(Min) is { } min && value < min) value = min;
        if (Parse(Max) is { } max && value > max) value = max;

        var type = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
        // Integral targets are rounded with Math.Round's default to-even rule, so 2.5 becomes 2
        // and 3.5 becomes 4. A result outside the target type's range makes Convert.ChangeType
        // throw.
        if (type == typeof(int) || type == typeof(long) || type == typeof(short)) value = Math.Round(value);
        return (TValue)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    private async Task SetValueAsync(double value)
    {
        // A disabled field ignores both typed input and spin clicks.
        if (Disabled) return;

        var normalized = Normalize(value);
        // Value is set locally before raising the event, so the field shows the clamped value even
        // without a bound parent.
        Value = normalized;
        await ValueChanged.InvokeAsync(normalized);
    }

    private Task HandleOnChange(ChangeEventArgs e)
        => double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? SetValueAsync(v) : Task.CompletedTask;

    /// <summary>
    /// Uses the sequence numbers from sequence to sequence+7 plus those used by AddIcon. The two
    /// calls start at 24 and 40 to keep their ranges apart.
    /// </summary>
    private void AddSpinButton(RenderTreeBuilder builder, int sequence, string icon, string label, double delta)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        builder.AddAttribute(sequence + 2, "class", "bit-nfl-spn");
        builder.AddAttribute(sequence + 3, "aria-label", label);
        // Keeps the buttons out of the Tab order, so keyboard users go through the input itself.
        builder.AddAttribute(sequence + 4, "tabindex", "-1");
        builder.AddAttribute(sequence + 5, "disabled", Disabled);
        // Current is read at click time. With Value 4, Step "2" and Max "5", a click yields 6,
        // which is clamped to 5.
        builder.AddAttribute(sequence + 6, "onclick", EventCallback.Factory.Create(this, () => SetValueAsync(Current + delta)));
        AddIcon(builder, sequence + 7, icon);
        builder.CloseElement();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        if (Label.HasValue(true))
        {
            builder.OpenElement(8, "label");
            // Points at the input's id below so a click on the label focuses the input.
            builder.AddAttribute(9, "for", $"{_Id}-input");
            builder.AddAttribute(10, "class", "bit-nfl-lbl");
            builder.AddContent(11, Label);
            builder.CloseElement();
        }
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "bit-nfl-grp");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "id", $"{_Id}-input");
        builder.AddAttribute(16, "type", "number");
        builder.AddAttribute(17, "min", Min);
        builder.AddAttribute(18, "max", Max);
        builder.AddAttribute(19, "step", Step);
        // Formatted with the invariant culture to match how HandleOnChange parses, so 1.5 is
        // written "1.5".
        builder.AddAttribute(20, "value", Value is null ? null : Convert.ToString(Value, CultureInfo.InvariantCulture));
        builder.AddAttribute(21, "disabled", Disabled);
        // The aria-label is used only when there is no visible label, because the label element
        // already names the input.
        builder.AddAttribute(22, "aria-label", Label.HasValue(true) ? null : AriaLabel);
        builder.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleOnChange));
        builder.CloseElement();
        AddSpinButton(builder, 24, BitIconName.ChevronUp, "Increment", StepValue);
        AddSpinButton(builder, 40, BitIconName.ChevronDown, "Decrement", -StepValue);
        builder.CloseElement();
        builder.CloseElement();
    }
}
