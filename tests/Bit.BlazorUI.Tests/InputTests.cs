/*
 * Renders the input components with bUnit one at a time and drives them through the DOM events a
 * browser would send: change, input, key down and click. Each test then checks what the
 * component's callbacks received or what markup it produced. Callbacks write into local variables
 * that are asserted after each event, so the order of events within a test matters.
 */
namespace Bit.BlazorUI.Tests;

public class InputTests : BunitContext
{
    [Fact]
    public void TextFieldUpdatesValueOnChangeAndCommitsBeforeEnter()
    {
        string? value = null;
        string? valueAtEnter = null;
        var cut = Render<BitTextField>(p => p.Add(c => c.ValueChanged, v => value = v)
                                             .Add(c => c.OnEnter, _ => valueAtEnter = value));
        var input = cut.Find("input");

        input.Change("first");
        Assert.Equal("first", value);

        // Without Immediate, input only edits the text, so ValueChanged still holds "first" until
        // something commits it.
        input.Input("second");
        Assert.Equal("first", value);
        // Enter commits the typed "second" before OnEnter runs, so the handler already reads the
        // new value.
        input.KeyDown(new KeyboardEventArgs { Key = "Enter" });
        Assert.Equal("second", valueAtEnter);
    }

    [Fact]
    public void ImmediateTextFieldUpdatesAsTypedAndDisabledTakesNoInput()
    {
        string? value = null;
        var cut = Render<BitTextField>(p => p.Add(c => c.Immediate, true).Add(c => c.ValueChanged, v => value = v));
        cut.Find("input").Input("typed");
        Assert.Equal("typed", value);

        // Once Disabled is set, the input event must not reach ValueChanged, so value stays
        // "typed".
        cut.Render(p => p.Add(c => c.Disabled, true));
        cut.Find("input").Input("blocked");
        Assert.Equal("typed", value);
    }

    [Fact]
    public void TogglesFlipTheirState()
    {
        var states = new List<bool>();
        var toggle = Render<BitToggle>(p => p.Add(c => c.OnChange, v => states.Add(v)));
        toggle.Find("button").Click();
        Assert.Equal("true", toggle.Find("button").GetAttribute("aria-checked"));

        var toggleButton = Render<BitToggleButton>(p => p.Add(c => c.OnClick, v => states.Add(v)));
        toggleButton.Find("button").Click();
        toggleButton.Find("button").Click();
        // The toggle adds true on its click. The toggle button adds true and then false on its two
        // clicks, giving the three states in that order.
        Assert.Equal([true, true, false], states);
    }

    [Fact]
    public void ToggleDrawsItsDescriptionTemplate()
    {
        // The template mixes plain text with raw markup. The description's text joins both parts,
        // and its link keeps its href.
        var cut = Render<BitToggle>(p => p.Add(c => c.Label, "Android").Add(c => c.DescriptionTemplate,
            (RenderFragment)(b => { b.AddContent(0, "Needs a phone "); b.AddMarkupContent(1, "<a href=\"/setup\">later</a>"); })));

        var description = cut.Find(".bit-tgl-dsc");
        Assert.Equal("Needs a phone later", description.TextContent);
        Assert.Equal("/setup", description.QuerySelector("a")!.GetAttribute("href"));
        // The button's aria-describedby must name the description element's id.
        Assert.Equal(description.Id, cut.Find("button").GetAttribute("aria-describedby"));
    }

    [Fact]
    public void DropdownRaisesTheChosenItemsValue()
    {
        int changed = -1;
        var items = new List<BitDropdownItem<int>> { new() { Text = "One", Value = 1 }, new() { Text = "Two", Value = 2 } };
        var cut = Render<BitDropdown<BitDropdownItem<int>, int>>(p => p.Add(c => c.Items, items).Add(c => c.Value, 1)
                                                                        .Add(c => c.OnChange, v => changed = v));
        // The test expects the select's change string to pick by position: "1" picks the second
        // item, so OnChange gets that item's Value, 2, not 1.
        cut.Find("select").Change("1");
        Assert.Equal(2, changed);
    }

    [Fact]
    public void NumberFieldKeepsWithinItsBounds()
    {
        var values = new List<int>();
        var cut = Render<BitNumberField<int>>(p => p.Add(c => c.Min, "1").Add(c => c.Max, "10").Add(c => c.Value, 9)
                                                    .Add(c => c.ValueChanged, v => values.Add(v)));
        // Min and Max arrive as strings. 5000 is clamped to 10 and -3 to 1. With Value re-rendered
        // as 10, Increment cannot pass Max and reports 10 again, giving [10, 1, 10].
        cut.Find("input").Change("5000");
        cut.Find("input").Change("-3");
        cut.Render(p => p.Add(c => c.Value, 10));
        cut.Find("button[aria-label=Increment]").Click();
        Assert.Equal([10, 1, 10], values);
    }

    [Fact]
    public void SearchBoxSearchesAsTypedAndEscapeClears()
    {
        string? value = null;
        var cut = Render<BitSearchBox>(p => p.Add(c => c.Immediate, true).Add(c => c.ValueChanged, v => value = v));
        cut.Find("input").Input("api");
        Assert.Equal("api", value);
        // Escape clears the box and reports an empty string, not null.
        cut.Find("input").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        Assert.Equal("", value);
    }

    [Fact]
    public void ChoiceGroupSelectsAnOptionGivenAsChild()
    {
        string? picked = null;
        // The options are declared as child components, not through Items. Sequence numbers 0 to 5
        // are their render-tree positions.
        var cut = Render<BitChoiceGroup<BitChoiceGroupOption<string>, string>>(p => p
            .Add(c => c.OnChange, v => picked = v)
            .Add(c => c.ChildContent, (RenderFragment)(b =>
            {
                b.OpenComponent<BitChoiceGroupOption<string>>(0); b.AddAttribute(1, "Text", "A"); b.AddAttribute(2, "Value", "a"); b.CloseComponent();
                b.OpenComponent<BitChoiceGroupOption<string>>(3); b.AddAttribute(4, "Text", "B"); b.AddAttribute(5, "Value", "b"); b.CloseComponent();
            })));

        // Changing the second radio raises its Value "b", and the re-rendered radio carries the
        // checked attribute.
        cut.FindAll("input[type=radio]")[1].Change(true);
        Assert.Equal("b", picked);
        Assert.True(cut.FindAll("input[type=radio]")[1].HasAttribute("checked"));
    }

    [Fact]
    public void DateRangePickerReadsDatesInItsTimeZone()
    {
        BitDateRangePickerValue? value = null;
        // A fixed +2 hour zone with no adjustment rules, so each expected UTC time is a plain
        // two-hour shift.
        var zone = TimeZoneInfo.CreateCustomTimeZone("plus2", TimeSpan.FromHours(2), "plus2", "plus2");
        var cut = Render<BitDateRangePicker>(p => p.Add(c => c.ShowTimePicker, true).Add(c => c.TimeZone, zone)
                                                   .Add(c => c.ValueChanged, v => value = v));
        // Local 10:00 in the +2 zone becomes 08:00 UTC. The end input also carries seconds, and
        // 12:30:00 becomes 10:30 UTC.
        cut.FindAll("input")[0].Change("2026-03-01T10:00");
        cut.FindAll("input")[1].Change("2026-03-02T12:30:00");

        Assert.Equal(new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero), value!.StartDate);
        Assert.Equal(new DateTimeOffset(2026, 3, 2, 10, 30, 0, TimeSpan.Zero), value.EndDate);
    }

    [Fact]
    public void TimeZonePickerPicksAFoundZone()
    {
        string? picked = null;
        var zone = BitTimeZones.All[0];
        var cut = Render<BitTimeZonePicker<string>>(p => p.Add(c => c.ValueChanged, v => picked = v));
        // The button click opens the list in which the search input and the options are then
        // found.
        cut.Find("button").Click();
        // The first known zone's Id is typed as the search text, and the first listed option is
        // expected to be that zone.
        cut.Find("input[type=search]").Input(zone.Id);
        cut.FindAll("li[role=option]")[0].Click();

        Assert.Equal(zone.Id, picked);
        // Looking a zone up by Id and by the zone object must return the same instance.
        Assert.Same(BitTimeZones.Find(zone.Id), BitTimeZones.Find(zone));
    }
}
