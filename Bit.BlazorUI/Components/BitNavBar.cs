/*
 * Renders a navigation bar whose links come from child option components. Each option registers
 * with the bar through a cascading value when it initializes and unregisters when disposed. The
 * bar lists the registered options and marks an option current when one of its URLs matches the
 * current path. It re-renders on every location change so the mark follows navigation. An option
 * registers only with a BitNavBar<BitNavBarOption>, because its cascading parameter is typed that
 * way; under any other TItem, NavBar stays null and no links appear.
 */
namespace Bit.BlazorUI;

/// <summary>A bar of links given as BitNavBarOption children; the one matching the current URL is marked current.</summary>
public class BitNavBar<TItem> : BitComponentBase where TItem : class
{
    /// <summary>
    /// Registration order, which is also the order of the rendered links.
    /// </summary>
    private readonly List<BitNavBarOption> _options = [];

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool FullWidth { get; set; }

    protected override string RootElementClass => "bit-nbr";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => FullWidth ? "bit-nbr-ful" : null);

    protected override void OnInitialized()
    {
        Navigation.LocationChanged += HandleLocationChanged;
        base.OnInitialized();
    }

    /// <summary>
    /// LocationChanged may fire outside the renderer's context, hence InvokeAsync.
    /// </summary>
    private void HandleLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e) => InvokeAsync(StateHasChanged);

    internal void Register(BitNavBarOption option)
    {
        _options.Add(option);
        // Options render inside the cascading value, so they register during the bar's own render.
        // This extra render makes the list include them.
        StateHasChanged();
    }

    internal void Unregister(BitNavBarOption option)
    {
        _options.Remove(option);
        // Skips the re-render while the bar itself is being disposed along with its options.
        if (IsDisposed is false) StateHasChanged();
    }

    private bool IsCurrent(BitNavBarOption option)
    {
        // The query, fragment and trailing slash are dropped, for example "docs/intro/?x=1"
        // becomes "/docs/intro", and the root URL becomes "/". Normalize trims both ends, so
        // "/docs/intro/" also gives "/docs/intro".
        var path = "/" + Navigation.ToBaseRelativePath(Navigation.Uri).Split('?', '#')[0].TrimEnd('/');
        static string Normalize(string url) => "/" + url.Split('?', '#')[0].Trim('/');
        // The main URL and any additional URLs are all tried, null entries are skipped, and the
        // match ignores case.
        return new[] { option.Url }.Concat(option.AdditionalUrls ?? [])
                                   .Any(url => url is not null && string.Equals(Normalize(url), path == "/" ? "/" : path, StringComparison.OrdinalIgnoreCase));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder, "nav");
        // The options render here but produce no markup of their own; the links are drawn in the
        // list below.
        builder.OpenComponent<CascadingValue<BitNavBar<TItem>>>(8);
        builder.AddComponentParameter(9, "Value", this);
        builder.AddComponentParameter(10, "IsFixed", true);
        builder.AddComponentParameter(11, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.OpenElement(12, "ul");
        foreach (var option in _options)
        {
            var current = IsCurrent(option);
            builder.OpenElement(13, "li");
            // Keyed per option so removing one does not rebuild the others.
            builder.SetKey(option);
            builder.OpenElement(14, "a");
            builder.AddAttribute(15, "href", option.Url);
            builder.AddAttribute(16, "class", Join("bit-nbr-itm", current ? "bit-nbr-sel" : null));
            // aria-current is set only on the current link and is omitted otherwise.
            builder.AddAttribute(17, "aria-current", current ? "page" : null);
            AddIcon(builder, 18, option.IconName);
            builder.OpenElement(22, "span");
            builder.AddContent(23, option.Text);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override ValueTask DisposeAsync(bool disposing)
    {
        Navigation.LocationChanged -= HandleLocationChanged;
        return base.DisposeAsync(disposing);
    }
}

/// <summary>A link of a <see cref="BitNavBar{TItem}"/>.</summary>
public class BitNavBarOption : ComponentBase, IDisposable
{
    [CascadingParameter] public BitNavBar<BitNavBarOption>? NavBar { get; set; }
    [Parameter] public IEnumerable<string>? AdditionalUrls { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? Url { get; set; }

    protected override void OnInitialized() => NavBar?.Register(this);

    public void Dispose() => NavBar?.Unregister(this);
}
