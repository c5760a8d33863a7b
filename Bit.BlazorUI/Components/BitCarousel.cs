/*
 * Shows a sliding strip of registered slide components and moves a single CurrentIndex through
 * GoTo, GoNext and GoPrev. Items register themselves on initialization through a cascaded
 * reference to the carousel. Each item renders its own current-slide class from its position in
 * the registration list. CurrentIndex and the per-breakpoint visible counts are handed to styling
 * as CSS custom properties. Autoplay starts after the first render and runs a periodic timer that
 * calls GoNext on the renderer's context until disposal.
 */
namespace Bit.BlazorUI;

/// <summary>Slides through its BitCarouselItem children, a few at a time, with next/previous and optional autoplay.</summary>
public class BitCarousel : BitComponentBase
{
    /// <summary>
    /// Registration order is slide order. IndexOf on this list is what each item compares against
    /// CurrentIndex.
    /// </summary>
    private readonly List<BitCarouselItem> _items = [];
    /// <summary>
    /// Non-null only while autoplay is running. Disposal nulls it, which also ends the background
    /// tick loop.
    /// </summary>
    private PeriodicTimer? _timer;
    /// <summary>
    /// Only skips ticks. The timer keeps running while paused.
    /// </summary>
    private bool _paused;

    [Parameter] public bool AutoPlay { get; set; }
    /// <summary>Milliseconds between two slides when AutoPlay is on.</summary>
    [Parameter] public double AutoPlayInterval { get; set; } = 2000;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Gap { get; set; }
    [Parameter] public bool HideNextPrev { get; set; }
    /// <summary>Goes from the last slide back to the first (and the other way).</summary>
    [Parameter] public bool InfiniteScrolling { get; set; }
    [Parameter] public bool ShowPlayPause { get; set; }
    [Parameter] public int VisibleItemsCountMd { get; set; } = 1;
    [Parameter] public int VisibleItemsCountSm { get; set; } = 1;
    [Parameter] public int VisibleItemsCountXs { get; set; } = 1;

    /// <summary>The index of the first shown item.</summary>
    public int CurrentIndex { get; private set; }

    protected override string RootElementClass => "bit-crs";

    protected override void RegisterCssStyles()
    {
        // The visible counts and the current index are written as custom properties on the root
        // style. For example, an index of 2 with defaults gives
        // "--bit-crs-xs:1;--bit-crs-sm:1;--bit-crs-md:1;--bit-crs-idx:2".
        StyleBuilder.Register(() => $"--bit-crs-xs:{VisibleItemsCountXs};--bit-crs-sm:{VisibleItemsCountSm};--bit-crs-md:{VisibleItemsCountMd};--bit-crs-idx:{CurrentIndex}")
                    .Register(() => Gap.HasValue(true) ? $"--bit-crs-gap:{Gap}" : null);
    }

    /// <summary>
    /// Triggers a carousel re-render so a newly added slide is reflected immediately.
    /// </summary>
    internal void Register(BitCarouselItem item)
    {
        _items.Add(item);
        StateHasChanged();
    }

    internal void Unregister(BitCarouselItem item)
    {
        _items.Remove(item);
        // Items are disposed during teardown too. Requesting a render on an already disposed
        // carousel is avoided.
        if (IsDisposed is false) StateHasChanged();
    }

    /// <summary>
    /// Returns -1 for an item that is not, or is no longer, registered.
    /// </summary>
    internal int IndexOf(BitCarouselItem item) => _items.IndexOf(item);

    public async Task GoNext() => await GoTo(CurrentIndex + 1);

    public async Task GoPrev() => await GoTo(CurrentIndex - 1);

    public Task GoTo(int index)
    {
        var count = _items.Count;
        // With no slides there is nothing to point at, and CurrentIndex is left as it was.
        if (count == 0) return Task.CompletedTask;

        // With wrapping, the double modulo maps negatives correctly: count 5, index -1 gives (-1 %
        // 5 + 5) % 5 = 4, and index 5 gives 0. Without wrapping, both cases are clamped, giving 0
        // and 4.
        CurrentIndex = InfiniteScrolling ? ((index % count) + count) % count : Math.Clamp(index, 0, count - 1);
        StateHasChanged();
        return Task.CompletedTask;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // The timer is started once, only on the first render. Turning AutoPlay on later does not
        // start it.
        if (firstRender && AutoPlay) StartTimer();
    }

    private void StartTimer()
    {
        // The interval is floored at 100 ms, so an AutoPlayInterval of 50 ticks every 100 ms.
        _timer = new PeriodicTimer(TimeSpan.FromMilliseconds(Math.Max(100, AutoPlayInterval)));
        _ = Task.Run(async () =>
        {
            // The loop ends when _timer has been nulled or when WaitForNextTickAsync returns false
            // after the timer is disposed.
            while (_timer is { } timer && await timer.WaitForNextTickAsync())
            {
                // The tick runs on a thread-pool thread. InvokeAsync moves GoNext, and its
                // StateHasChanged, onto the component's dispatcher.
                if (_paused is false) await InvokeAsync(GoNext);
            }
        });
    }

    private void TogglePause() => _paused = !_paused;

    /// <summary>
    /// Uses sequence numbers sequence through sequence+5 and hands sequence+6 onward to AddIcon.
    /// Callers must space their blocks far enough apart.
    /// </summary>
    private void AddNavButton(RenderTreeBuilder builder, int sequence, string cssClass, string label, string icon, Func<Task> onClick)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        builder.AddAttribute(sequence + 2, "class", cssClass);
        builder.AddAttribute(sequence + 3, "aria-label", label);
        builder.AddAttribute(sequence + 4, "aria-controls", $"{_Id}-track");
        builder.AddAttribute(sequence + 5, "onclick", EventCallback.Factory.Create(this, onClick));
        AddIcon(builder, sequence + 6, icon);
        builder.CloseElement();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "section");
        builder.AddAttribute(8, "aria-roledescription", "carousel");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "bit-crs-vwp");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "id", $"{_Id}-track");
        builder.AddAttribute(13, "class", "bit-crs-trk");
        // While autoplay is actively rotating, the live region is off so each automatic slide
        // change is not announced. When paused or without autoplay, changes are announced
        // politely.
        builder.AddAttribute(14, "aria-live", AutoPlay && _paused is false ? "off" : "polite");
        builder.OpenComponent<CascadingValue<BitCarousel>>(15);
        builder.AddComponentParameter(16, "Value", this);
        // The carousel instance never changes for its lifetime, so the cascade is fixed and does
        // not track changes to the value.
        builder.AddComponentParameter(17, "IsFixed", true);
        builder.AddComponentParameter(18, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        if (HideNextPrev is false)
        {
            // The blocks start at 20 and 40 so the two buttons' sequence numbers, including their
            // icons, do not collide with each other or with the play button at 60.
            AddNavButton(builder, 20, "bit-crs-prv", "Previous", BitIconName.Back, GoPrev);
            AddNavButton(builder, 40, "bit-crs-nxt", "Next", BitIconName.Forward, GoNext);
        }
        if (ShowPlayPause && AutoPlay)
        {
            // Rendered only when autoplay is on. Clicking it toggles _paused, which flips the
            // label and glyph and the live region's politeness.
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "bit-crs-ply");
            builder.AddAttribute(63, "aria-label", _paused ? "Play" : "Pause");
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create(this, TogglePause));
            builder.AddContent(65, _paused ? "▶" : "❚❚");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override ValueTask DisposeAsync(bool disposing)
    {
        // Nulling _timer after disposing it makes the tick loop's pattern check fail even if a
        // wait is in progress.
        _timer?.Dispose();
        _timer = null;
        return base.DisposeAsync(disposing);
    }
}

/// <summary>A slide of a <see cref="BitCarousel"/>.</summary>
public class BitCarouselItem : ComponentBase, IDisposable
{
    [CascadingParameter] public BitCarousel? Carousel { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized() => Carousel?.Register(this);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An item outside a carousel uses index 0, but CurrentIndex is then null, so the
        // comparison fails and it is never marked current.
        var index = Carousel?.IndexOf(this) ?? 0;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", BitComponentBase.Join("bit-crs-itm", index == Carousel?.CurrentIndex ? "bit-crs-cur" : null));
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-roledescription", "slide");
        builder.AddContent(4, ChildContent);
        builder.CloseElement();
    }

    /// <summary>
    /// Removes the slide, which shifts the positions of later slides, and CurrentIndex is not
    /// adjusted.
    /// </summary>
    public void Dispose() => Carousel?.Unregister(this);
}
