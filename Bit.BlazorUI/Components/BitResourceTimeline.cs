/*
 * Draws a grid with one header row of five time ticks and one row per configured resource, where
 * each allocation overlapping the shown window becomes a bar placed in percent of that window. The
 * window lives in ViewStart and ViewEnd. Every change goes first through SetView, which clamps it
 * to the config's dates and a minimum span. It then goes through ViewChangedAsync, which raises
 * OnViewChanged, reloads allocations for the buffered window and re-renders. On each render, bars
 * come from the config's own list plus the latest loaded list, filtered and positioned by
 * AllocationsOf and Place.
 */
namespace Bit.BlazorUI;

/// <summary>
/// Rows of resources over a time axis; each allocation is a bar in its resource's row, placed by its start and end
/// within the shown window. Allocations come from <see cref="BitResourceTimelineConfig.Allocations"/> and from
/// <see cref="LoadAllocationsAsync"/>, which is asked for each shown window (widened by the buffer factor).
/// </summary>
public class BitResourceTimeline : BitComponentBase
{
    /// <summary>The width, in pixels, the track is reckoned at when turning a span into pixels per hour.</summary>
    public const double TrackWidth = 1000;

    /// <summary>
    /// The Config instance last acted on; a parameter set that passes the same reference leaves the
    /// view and the loaded allocations alone.
    /// </summary>
    private BitResourceTimelineConfig? _config;
    /// <summary>
    /// Allocations from the most recent LoadAllocationsAsync result that was kept; each kept result
    /// replaces it whole, never merged with the previous one.
    /// </summary>
    private IReadOnlyList<BitResourceTimelineAllocation> _loaded = [];
    /// <summary>
    /// Counts load requests, so a slow reply that finishes after a newer request began can be
    /// dropped.
    /// </summary>
    private int _loadVersion;

    [Parameter] public BitResourceTimelineConfig? Config { get; set; }
    [Parameter] public Func<BitResourceTimelineWindow, Task<IReadOnlyList<BitResourceTimelineAllocation>>>? LoadAllocationsAsync { get; set; }
    [Parameter] public EventCallback<BitResourceTimelineView> OnViewChanged { get; set; }
    [Parameter] public BitResourceTimelineOptions? Options { get; set; }

    public DateTimeOffset ViewStart { get; private set; }
    public DateTimeOffset ViewEnd { get; private set; }

    private TimeSpan Span => ViewEnd - ViewStart;
    private BitResourceTimelineOptions TheOptions => Options ?? new();

    protected override string RootElementClass => "bit-rtl";

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();

        // Only a new Config reference counts as a change; editing the lists of the same instance
        // does not reset the view or reload here.
        if (ReferenceEquals(Config, _config)) return;

        var first = _config is null;
        _config = Config;
        if (Config is null) return;

        // On the first config, or while no valid window exists, the view becomes one day ending
        // now (with AutoScrollToNow) or at EndDate; otherwise the previous window is kept as it
        // is.
        if (first || ViewEnd <= ViewStart) SetView(TimeSpan.FromDays(1), TheOptions.AutoScrollToNow ? DateTimeOffset.UtcNow : Config.EndDate);
        // Drops allocations loaded for the previous config, so their bars are not shown while the
        // new load is pending.
        _loaded = [];
        await ViewChangedAsync();
    }

    private void SetView(TimeSpan span, DateTimeOffset end)
    {
        if (Config is null) return;

        // Clamps in this order: the span is raised to the minimum, then capped at the config's
        // full range; the end is pulled back to EndDate, then pushed forward so the start is not
        // before StartDate. Example: a 3-day range, a 1-day span and an end 2 hours past EndDate
        // give end = EndDate and start = EndDate minus 1 day.
        var full = Config.EndDate - Config.StartDate;
        // The minimum span is the span at which TrackWidth reaches MaxPixelsPerHour: 2400 gives
        // 1000/2400 hours, 25 minutes. Math.Max makes a zero or negative setting count as 1, a
        // minimum of 1000 hours.
        var minSpan = TimeSpan.FromHours(TrackWidth / Math.Max(1, TheOptions.MaxPixelsPerHour));
        if (span < minSpan) span = minSpan;
        // When EndDate is not after StartDate the span is not capped, and the last rule wins,
        // putting the window start at StartDate.
        if (span > full && full > TimeSpan.Zero) span = full;
        if (end > Config.EndDate) end = Config.EndDate;
        if (end - span < Config.StartDate) end = Config.StartDate + span;
        ViewStart = end - span;
        ViewEnd = end;
    }

    private async Task ViewChangedAsync()
    {
        // PixelsPerHour is TrackWidth over the span in hours, e.g. 1000 / 24 ≈ 41.7 for one day;
        // the 1e-9 floor keeps a zero span from dividing by zero.
        var view = new BitResourceTimelineView { Start = ViewStart, End = ViewEnd, PixelsPerHour = TrackWidth / Math.Max(Span.TotalHours, 1e-9) };
        await OnViewChanged.InvokeAsync(view);

        if (LoadAllocationsAsync is not null)
        {
            // The buffer is the span times WindowBufferFactor on each side, with a negative factor
            // counting as 0: factor 0.5 and a 1-day span ask for 12 hours before and after, a
            // 2-day window.
            var buffer = TimeSpan.FromTicks((long)(Span.Ticks * Math.Max(0, TheOptions.WindowBufferFactor)));
            // Taking the version before awaiting lets only the latest request store its result; an
            // older request that finishes later is ignored.
            var version = ++_loadVersion;
            var loaded = await LoadAllocationsAsync(new BitResourceTimelineWindow { Start = ViewStart - buffer, End = ViewEnd + buffer });
            if (version == _loadVersion) _loaded = loaded;
        }
        // Re-renders even without a loader, since the window itself has changed.
        StateHasChanged();
    }

    /// <summary>
    /// Halves the span around the same centre: a 0–24 h window gets end = start + 0.75 × span = 18
    /// h and becomes 6–18 h, before SetView clamps it.
    /// </summary>
    public Task ZoomInAsync() => ChangeViewAsync(Span / 2, ViewStart + Span * 0.75);

    /// <summary>
    /// Doubles the span around the same centre: 0–24 h gets end 36 h and becomes −12–36 h, before
    /// SetView clamps it to the config's dates.
    /// </summary>
    public Task ZoomOutAsync() => ChangeViewAsync(Span * 2, ViewEnd + Span / 2);

    /// <summary>
    /// Keeps the right edge and sets the span in days, which SetView still clamps.
    /// </summary>
    public Task ZoomToDaysAsync(double days) => ChangeViewAsync(TimeSpan.FromDays(days), ViewEnd);

    /// <summary>
    /// Keeps the span and puts the current UTC time 5% of the span left of the right edge, at 95%
    /// across the window.
    /// </summary>
    public Task GoToTodayAsync() => ChangeViewAsync(Span, DateTimeOffset.UtcNow + Span * 0.05);

    private async Task ChangeViewAsync(TimeSpan span, DateTimeOffset end)
    {
        // SetView runs first, so both the event and the load see the clamped window.
        SetView(span, end);
        await ViewChangedAsync();
    }

    /// <summary>The allocations of a resource that overlap the shown window.</summary>
    public IEnumerable<BitResourceTimelineAllocation> AllocationsOf(string resourceId)
        => (Config?.Allocations ?? []).Concat(_loaded)
                                      .Where(a => a.ResourceId == resourceId && a.EndTime > ViewStart && a.StartTime < ViewEnd);

    /// <summary>Where a bar stands in the track: its left edge and width, in percent of the shown window.</summary>
    public (double Left, double Width) Place(BitResourceTimelineAllocation allocation)
    {
        // Clips the bar to the window and converts it to percent, with a 1 ms floor against a zero
        // span. Example: window 0–10 h, allocation 8–12 h → start 8 h, end clipped to 10 h → left
        // 80, width 20.
        var span = Math.Max(Span.TotalMilliseconds, 1);
        var start = allocation.StartTime < ViewStart ? ViewStart : allocation.StartTime;
        var end = allocation.EndTime > ViewEnd ? ViewEnd : allocation.EndTime;
        // A bar whose end is before its start gets width 0 rather than a negative width.
        return ((start - ViewStart).TotalMilliseconds / span * 100, Math.Max(0, (end - start).TotalMilliseconds / span * 100));
    }

    private string FormatTime(DateTimeOffset time)
    {
        // Falls back to UTC when BitTimeZones.Find yields null for the configured TimeZone.
        var zone = BitTimeZones.Find(TheOptions.TimeZone) ?? TimeZoneInfo.Utc;
        // A null or empty Locale uses the current culture.
        var culture = TheOptions.Locale is { Length: > 0 } locale ? CultureInfo.GetCultureInfo(locale) : CultureInfo.CurrentCulture;
        // Windows longer than two days label ticks with the short date pattern, shorter ones with
        // the short time pattern.
        return TimeZoneInfo.ConvertTime(time, zone).ToString(Span.TotalDays > 2 ? "d" : "t", culture);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var options = TheOptions;
        OpenRoot(builder);
        builder.AddAttribute(8, "role", "grid");
        // Axis width, its minimum and the row height become CSS custom properties, written ahead
        // of the component's own style value.
        builder.AddAttribute(9, "style", string.Create(CultureInfo.InvariantCulture,
            $"--bit-rtl-axis:{options.ResourceAxisWidth}px;--bit-rtl-axis-min:{options.ResourceAxisMinWidth}px;--bit-rtl-row:{options.ResourceHeight}px;{StyleBuilder.Value}"));

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "role", "row");
        builder.AddAttribute(12, "class", "bit-rtl-hdr");
        builder.AddMarkupContent(13, "<div role=\"columnheader\" class=\"bit-rtl-lbl\"></div>");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "role", "columnheader");
        builder.AddAttribute(16, "class", "bit-rtl-trk");
        // Five ticks at 0, 25, 50, 75 and 100 percent, each labelled with the time at that
        // fraction of the span.
        for (var i = 0; i <= 4; i++)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "bit-rtl-tck");
            builder.AddAttribute(19, "style", $"left:{i * 25}%");
            builder.AddContent(20, FormatTime(ViewStart + Span * (i / 4d)));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        foreach (var resource in Config?.Resources ?? [])
        {
            builder.OpenElement(21, "div");
            // Blazor requires sibling keys to be unique, so resource Ids must differ from one
            // another.
            builder.SetKey(resource.Id);
            builder.AddAttribute(22, "role", "row");
            // Rows whose resource has a ParentId get the extra child class.
            builder.AddAttribute(23, "class", Join("bit-rtl-row", resource.ParentId is null ? null : "bit-rtl-chd"));
            builder.AddAttribute(24, "data-resource", resource.Id);
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "role", "rowheader");
            builder.AddAttribute(27, "class", "bit-rtl-lbl");
            builder.AddContent(28, resource.Name);
            builder.CloseElement();
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "role", "gridcell");
            builder.AddAttribute(31, "class", "bit-rtl-trk");
            foreach (var allocation in AllocationsOf(resource.Id))
            {
                var (left, width) = Place(allocation);
                builder.OpenElement(32, "span");
                // Bars without an Id are keyed by the allocation object itself.
                builder.SetKey(allocation.Id ?? (object)allocation);
                builder.AddAttribute(33, "class", "bit-rtl-bar");
                builder.AddAttribute(34, "data-allocation", allocation.Id);
                // width:max(...) keeps very short bars at least MinBarWidth pixels wide;
                // percentages get at most four decimals and, through the invariant culture, a dot
                // separator.
                builder.AddAttribute(35, "style", string.Create(CultureInfo.InvariantCulture,
                    $"left:{left:0.####}%;width:max({width:0.####}%,{options.MinBarWidth}px);height:{allocation.Height ?? options.BarHeight}px;background:{allocation.Color}"));
                // With ShowTooltips off the title is null, and Blazor leaves the attribute out.
                builder.AddAttribute(36, "title", options.ShowTooltips ? allocation.Tooltip : null);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/// <summary>
/// Holds the resources, the fixed allocations and the date range that SetView keeps the window
/// within.
/// </summary>
public class BitResourceTimelineConfig
{
    public List<BitResourceTimelineAllocation> Allocations { get; set; } = [];
    public DateTimeOffset EndDate { get; set; }
    public List<BitResourceTimelineResource> Resources { get; set; } = [];
    public DateTimeOffset StartDate { get; set; }
}

public class BitResourceTimelineResource
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    /// <summary>The group row this row belongs to.</summary>
    public string? ParentId { get; set; }
}

/// <summary>
/// One bar, drawn in the row whose resource Id equals ResourceId, and only while its
/// StartTime–EndTime range overlaps the window strictly; touching at an edge does not count.
/// </summary>
public class BitResourceTimelineAllocation
{
    public string? Color { get; set; }
    public DateTimeOffset EndTime { get; set; }
    /// <summary>The bar height in pixels (the options' BarHeight when not given).</summary>
    public int? Height { get; set; }
    public string? Id { get; set; }
    /// <summary>The bar cannot be moved or resized.</summary>
    public bool Locked { get; set; }
    public string ResourceId { get; set; } = string.Empty;
    public DateTimeOffset StartTime { get; set; }
    public string? Tooltip { get; set; }
}

/// <summary>The time window allocations are asked for.</summary>
public class BitResourceTimelineWindow
{
    public DateTimeOffset End { get; set; }
    public DateTimeOffset Start { get; set; }
}

/// <summary>The shown window and its scale.</summary>
public class BitResourceTimelineView
{
    public DateTimeOffset End { get; set; }
    public double PixelsPerHour { get; set; }
    public DateTimeOffset Start { get; set; }
}

/// <summary>
/// Display settings, read through TheOptions, which builds a default instance whenever Options is
/// null.
/// </summary>
public class BitResourceTimelineOptions
{
    public bool AutoScrollToNow { get; set; }
    public int BarHeight { get; set; } = 14;
    public string? Locale { get; set; }
    public int MaxStackLanes { get; set; } = 1;
    /// <summary>
    /// Caps zoom-in: the smallest window is TrackWidth / MaxPixelsPerHour hours.
    /// </summary>
    public double MaxPixelsPerHour { get; set; } = 2400;
    public int MinBarWidth { get; set; } = 2;
    public List<DayOfWeek> NonWorkingDays { get; set; } = [];
    public bool PreserveScrollOnReload { get; set; }
    public BitResourceTimelineRendererType Renderer { get; set; }
    public int ResourceAxisMinWidth { get; set; } = 120;
    public int ResourceAxisWidth { get; set; } = 190;
    public int ResourceHeight { get; set; } = 30;
    public bool ShowTooltips { get; set; } = true;
    public bool StackLabelClearance { get; set; }
    public bool StackOnLabelCollision { get; set; }
    public string? TimeZone { get; set; }
    public int TooltipDelayMs { get; set; }
    /// <summary>
    /// Fraction of the span added on each side of the window passed to LoadAllocationsAsync.
    /// </summary>
    public double WindowBufferFactor { get; set; }
}
