/*
 * Renders display components with bUnit and drives them as a user would. The accordion expands and
 * the message dismisses. The pivot switches tabs, the panel closes, and the modal service shows
 * and then closes a component in its container. The carousel advances and wraps around, the
 * doughnut chart draws SVG arcs, and the resource timeline loads allocations for its window and
 * places their bars.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BlazorUI.Tests;

public class DisplayTests : BunitContext
{
    [Fact]
    public void AccordionExpandsAndMessageDismisses()
    {
        var expanded = false;
        var acc = Render<BitAccordion>(p => p.Add(c => c.Title, "Q").Add(c => c.ExpandedChanged, v => expanded = v).AddChildContent("A"));
        // A collapsed accordion keeps its region in the markup but marks it hidden.
        Assert.True(acc.Find("[role=region]").HasAttribute("hidden"));
        acc.Find("button").Click();
        Assert.True(expanded);
        Assert.False(acc.Find("[role=region]").HasAttribute("hidden"));

        var dismissed = false;
        var msg = Render<BitMessage>(p => p.Add(c => c.Dismissible, true).Add(c => c.OnDismiss, () => dismissed = true).AddChildContent("note"));
        msg.Find("button").Click();
        Assert.True(dismissed);
    }

    [Fact]
    public void PivotShowsTheSelectedItemsContent()
    {
        string? key = null;
        // The items are built through a render fragment, and with no key given the first item's
        // content is the one shown.
        var cut = Render<BitPivot>(p => p.Add(c => c.SelectedKeyChanged, k => key = k).Add(c => c.ChildContent, (RenderFragment)(b =>
        {
            b.OpenComponent<BitPivotItem>(0); b.AddAttribute(1, "Key", "one"); b.AddAttribute(2, "HeaderText", "One");
            b.AddAttribute(3, "ChildContent", (RenderFragment)(c => c.AddContent(0, "first"))); b.CloseComponent();
            b.OpenComponent<BitPivotItem>(4); b.AddAttribute(5, "Key", "two"); b.AddAttribute(6, "HeaderText", "Two");
            b.AddAttribute(7, "ChildContent", (RenderFragment)(c => c.AddContent(0, "second"))); b.CloseComponent();
        })));

        Assert.Equal("first", cut.Find("[role=tabpanel]").TextContent);
        cut.FindAll("[role=tab]")[1].Click();
        // Clicking the second tab reports its key through SelectedKeyChanged and swaps the panel's
        // content.
        Assert.Equal("two", key);
        Assert.Equal("second", cut.Find("[role=tabpanel]").TextContent);
    }

    [Fact]
    public void PanelOpensAndDismisses()
    {
        bool? open = null;
        var dismissed = 0;
        var cut = Render<BitPanel>(p => p.Add(c => c.IsOpen, true).Add(c => c.ShowCloseButton, true)
                                         .Add(c => c.IsOpenChanged, v => open = v).Add(c => c.OnDismiss, () => dismissed++).AddChildContent("body"));
        Assert.Contains("body", cut.Markup);
        // The close button reports IsOpen false, raises OnDismiss once, and removes the body from
        // the markup.
        cut.Find(".bit-pnl-cls").Click();
        Assert.False(open);
        Assert.Equal(1, dismissed);
        Assert.DoesNotContain("body", cut.Markup);
    }

    [Fact]
    public void ModalServiceShowsAndClosesAComponent()
    {
        var service = new BitModalService();
        // The test registers the same service instance it calls Show on, so the container can
        // resolve that instance.
        Services.AddSingleton(service);
        var container = Render<BitModalContainer>();

        // Show runs on the renderer's dispatcher through InvokeAsync, and .Result blocks until the
        // reference comes back.
        var reference = container.InvokeAsync(() => service.Show<BitText>(new Dictionary<string, object?>
        {
            ["ChildContent"] = (RenderFragment)(b => b.AddContent(0, "in a modal"))
        })).Result;
        container.WaitForAssertion(() => Assert.Contains("in a modal", container.Markup));

        // Closing also goes through the dispatcher, after which the container rerenders without
        // the content.
        container.InvokeAsync(reference.Close);
        container.WaitForAssertion(() => Assert.DoesNotContain("in a modal", container.Markup));
    }

    [Fact]
    public void CarouselGoesToTheNextItemAndWraps()
    {
        // With two items and infinite scrolling, moving next from index 1 wraps back to 0.
        var cut = Render<BitCarousel>(p => p.Add(c => c.InfiniteScrolling, true).Add(c => c.ChildContent, (RenderFragment)(b =>
        {
            foreach (var text in new[] { "s0", "s1" })
            {
                b.OpenComponent<BitCarouselItem>(0); b.AddAttribute(1, "ChildContent", (RenderFragment)(c => c.AddContent(0, text))); b.CloseComponent();
            }
        })));

        cut.Find(".bit-crs-nxt").Click();
        Assert.Equal(1, cut.Instance.CurrentIndex);
        Assert.Equal("s1", cut.Find(".bit-crs-cur").TextContent);
        cut.Find(".bit-crs-nxt").Click();
        Assert.Equal(0, cut.Instance.CurrentIndex);
    }

    [Fact]
    public void ChartDrawsASegmentPerPointSizedByItsShare()
    {
        var config = new BitChartConfig
        {
            Type = BitChartType.Doughnut,
            Data = new() { Labels = ["up", "down"], Datasets = [new() { Data = [3, 1], BackgroundColors = ["green", "red"] }] },
            Options = new() { Plugins = new() { Tooltip = new() { LabelFormatter = (label, value) => $"{label}={value}" } } },
        };
        var cut = Render<BitChart>(p => p.Add(c => c.Config, config));

        var paths = cut.FindAll("path");
        Assert.Equal(2, paths.Count);
        Assert.Equal("green", paths[0].GetAttribute("fill"));
        // The tooltip formatter's label=value output becomes each path's text content.
        Assert.Equal("up=3", paths[0].TextContent);
        Assert.Contains(" 1 1 ", paths[0].GetAttribute("d"));   // 270° of 360°: the large-arc flag is set
        // The second segment covers 1 of 4, a 90° arc, so its large-arc flag is clear while the
        // sweep flag stays 1.
        Assert.Contains(" 0 1 ", paths[1].GetAttribute("d"));
    }

    [Fact]
    public void ResourceTimelinePlacesEachAllocationInItsRowAndWindow()
    {
        var end = new DateTimeOffset(2026, 1, 8, 0, 0, 0, TimeSpan.Zero);
        BitResourceTimelineWindow? asked = null;
        var config = new BitResourceTimelineConfig
        {
            StartDate = end.AddDays(-30),
            EndDate = end,
            Resources = [new() { Id = "a", Name = "A" }, new() { Id = "b", Name = "B" }],
        };
        var cut = Render<BitResourceTimeline>(p => p.Add(c => c.Config, config)
            .Add(c => c.LoadAllocationsAsync, window =>
            {
                asked = window;
                return Task.FromResult<IReadOnlyList<BitResourceTimelineAllocation>>(
                    [new() { Id = "x", ResourceId = "b", StartTime = end.AddDays(-1).AddHours(6), EndTime = end.AddDays(-1).AddHours(12) }]);
            }));

        // The first window the component asks for starts one day before EndDate, not at StartDate.
        Assert.Equal(end.AddDays(-1), asked!.Start);
        var bar = cut.Find("[data-resource=b] [data-allocation=x]");
        // The allocation runs from 6 to 12 hours into that one-day window, so it starts 6/24 = 25%
        // from the left and is 25% wide, inside a max expression.
        Assert.StartsWith("left:25%;width:max(25%,", bar.GetAttribute("style"));
        // Resource a has no bars, because the only allocation belongs to b.
        Assert.Empty(cut.FindAll("[data-resource=a] .bit-rtl-bar"));
    }
}
