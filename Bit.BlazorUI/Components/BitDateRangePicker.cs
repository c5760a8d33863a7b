/*
 * Renders a fieldset holding two date inputs, or datetime-local inputs when ShowTimePicker is set,
 * and keeps a start and an end moment in BitDateRangePickerValue. Text converts each stored moment
 * into the picker's zone and formats it for the browser. Parse reads the browser's string back as
 * a wall-clock time in that same zone. SetAsync replaces only the edited end, keeps the other,
 * then raises ValueChanged. The end input's min is the start's text, so the browser offers no end
 * earlier than the start.
 */
namespace Bit.BlazorUI;

/// <summary>A start and an end date (with time when ShowTimePicker), read in the given time zone.</summary>
public class BitDateRangePicker : BitComponentBase
{
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool ShowTimePicker { get; set; }
    /// <summary>The zone the entered dates are in (the local zone when not given).</summary>
    [Parameter] public TimeZoneInfo? TimeZone { get; set; }
    [Parameter] public BitDateRangePickerValue? Value { get; set; }
    [Parameter] public EventCallback<BitDateRangePickerValue?> ValueChanged { get; set; }
    [Parameter] public System.Linq.Expressions.Expression<Func<BitDateRangePickerValue?>>? ValueExpression { get; set; }

    protected override string RootElementClass => "bit-dtr";

    /// <summary>
    /// The browser's date and datetime-local inputs use these value formats, so the same string
    /// serves rendering in Text and reading back in Parse.
    /// </summary>
    private string Format => ShowTimePicker ? "yyyy-MM-ddTHH:mm" : "yyyy-MM-dd";

    /// <summary>
    /// A moment of 07:30 UTC, shown in a zone two hours ahead of UTC with the time picker on, gives
    /// its date followed by T09:30; null gives null, which leaves the input empty.
    /// </summary>
    private string? Text(DateTimeOffset? value)
        => value is { } v ? TimeZoneInfo.ConvertTime(v, TimeZone ?? TimeZoneInfo.Local).ToString(Format, CultureInfo.InvariantCulture) : null;

    /// <summary>The moment a date (and time) entered in the picker's zone stands for.</summary>
    public DateTimeOffset? Parse(string? text)
    {
        // The browser hands a datetime-local value on with its seconds.
        if (DateTime.TryParseExact(text, [Format, Format + ":ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var local) is false) return null;

        // TryParseExact with DateTimeStyles.None yields an Unspecified kind, so GetUtcOffset reads
        // it as wall-clock time in this zone and the constructor accepts any offset. For example,
        // 09:30 in a zone two hours ahead of UTC becomes 09:30+02:00.
        var zone = TimeZone ?? TimeZoneInfo.Local;
        return new DateTimeOffset(local, zone.GetUtcOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified)));
    }

    private async Task SetAsync(bool isStart, ChangeEventArgs e)
    {
        // A disabled picker ignores change events, so Value and ValueChanged stay untouched.
        if (Disabled) return;

        // An empty or unreadable input parses to null, which clears only the end being edited.
        var date = Parse(e.Value?.ToString());
        // A new value object is built rather than the old one edited, so the end not being changed
        // is carried over from the current Value.
        Value = new BitDateRangePickerValue
        {
            StartDate = isStart ? date : Value?.StartDate,
            EndDate = isStart ? Value?.EndDate : date,
        };
        await ValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// Uses eight consecutive sequence numbers starting at sequence; the start input therefore
    /// takes 11 to 18 and the end input 21 to 28.
    /// </summary>
    private void AddInput(RenderTreeBuilder builder, int sequence, bool isStart)
    {
        builder.OpenElement(sequence, "input");
        builder.AddAttribute(sequence + 1, "type", ShowTimePicker ? "datetime-local" : "date");
        builder.AddAttribute(sequence + 2, "class", "bit-dtr-inp");
        builder.AddAttribute(sequence + 3, "aria-label", isStart ? "Start" : "End");
        builder.AddAttribute(sequence + 4, "value", Text(isStart ? Value?.StartDate : Value?.EndDate));
        // Only the end input gets a min; a null value adds no attribute.
        builder.AddAttribute(sequence + 5, "min", isStart ? null : Text(Value?.StartDate));
        builder.AddAttribute(sequence + 6, "disabled", Disabled);
        // isStart is captured per input, so each onchange writes only its own end.
        builder.AddAttribute(sequence + 7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetAsync(isStart, e)));
        builder.CloseElement();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "fieldset");
        if (Label.HasValue(true))
        {
            builder.OpenElement(8, "legend");
            builder.AddAttribute(9, "class", "bit-dtr-lbl");
            builder.AddContent(10, Label);
            builder.CloseElement();
        }
        AddInput(builder, 11, true);
        // Sequence 20 sits between the two input ranges; keep every number fixed and the ranges
        // apart when adding elements.
        builder.AddMarkupContent(20, "<span class=\"bit-dtr-sep\" aria-hidden=\"true\">–</span>");
        AddInput(builder, 21, false);
        builder.CloseElement();
    }
}

public class BitDateRangePickerValue
{
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? EndDate { get; set; }
}
