using System.Collections.Concurrent;
using System.Reflection;

namespace Bit.BlazorUI;

/// <summary>
/// The base of every AI chat component: the cascaded strings, UI options, services and renderers,
/// the image policy, and a throttled re-render for streamed updates.
/// </summary>
public abstract class BitAiComponentBase : BitComponentBase
{
    private static long _uniqueCounter;
    private string? _uniqueId;
    private BitAiRenderScheduler? _renderScheduler;
    private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> _cascadingProperties = new();

    [Inject] private IServiceProvider _aiServiceProvider { get; set; } = default!;
    [Inject] private NavigationManager _aiNavigation { get; set; } = default!;

    /// <summary>The UI options cascaded by the enclosing chat.</summary>
    [CascadingParameter] public BitAiUiOptions? CascadedOptions { get; set; }

    /// <summary>The services cascaded by the enclosing chat.</summary>
    [CascadingParameter] public BitAiServices? CascadedServices { get; set; }

    /// <summary>The UI options in effect.</summary>
    public BitAiUiOptions Options => CascadedOptions ?? BitAiUiOptions.Default;

    /// <summary>The localized strings in effect.</summary>
    public BitAiStrings Strings => Options.Strings ?? BitAiStrings.Default;

    /// <summary>The custom renderers in effect.</summary>
    public BitAiRendererRegistry Renderers => CascadedServices?.Renderers ?? BitAiRendererRegistry.None;

    /// <summary>Whether the component is being disposed (or is disposed).</summary>
    protected bool IsDisposing { get; private set; }

    /// <summary>An id unique to this component instance, used to key its browser-side state.</summary>
    protected string UniqueId => _uniqueId ??= $"bitai{Interlocked.Increment(ref _uniqueCounter)}";

    /// <summary>The splatted attributes, without the event handlers while the component is disabled.</summary>
    protected IReadOnlyDictionary<string, object> DisabledAwareHtmlAttributes
        => Disabled ? HtmlAttributes.Where(a => a.Key.StartsWith("on", StringComparison.OrdinalIgnoreCase) is false).ToDictionary() : HtmlAttributes;

    /// <summary>The aria-label given by parameter or as a splatted attribute.</summary>
    protected string? ResolveAriaLabel() => AriaLabel ?? GetSplattedAttribute("aria-label");

    /// <summary>The value of a splatted attribute, or null.</summary>
    protected string? GetSplattedAttribute(string name)
        => HtmlAttributes.TryGetValue(name, out var value) ? value?.ToString() : null;

    /// <summary>Whether an image source shows, waits for a click (until <paramref name="loaded"/>) or hides.</summary>
    protected BitAiImageDecision DecideImage(string source, bool loaded)
    {
        var decision = BitAiSafeUrls.Decide(Options.Images, source, () => _aiNavigation?.BaseUri);
        return decision == BitAiImageDecision.AskFirst && loaded ? BitAiImageDecision.Show : decision;
    }

    /// <summary>The host an image is loaded from, shown on its load button.</summary>
    protected static string ImageHostOf(string source) => BitAiSafeUrls.HostOf(source);

    /// <summary>Whether a small decorative image may load from its URL or shows a placeholder.</summary>
    protected ImageSource DecideImageSource(string url)
        => DecideImage(url, false) == BitAiImageDecision.Show ? ImageSource.Url : ImageSource.Placeholder;

    /// <summary>Where a decorative image comes from.</summary>
    protected enum ImageSource { Placeholder, Url }

    /// <summary>Whether the component renders statically (prerendering: no JS interop yet).</summary>
    protected static bool IsStaticRender(IJSRuntime js) => js.GetType().Name == "UnsupportedJavaScriptRuntime";

    /// <summary>Passes a value through unchanged (the type check of generated render code).</summary>
    protected static T TypeCheck<T>(T value) => value;

    /// <summary>
    /// Assigns the cascading values (the chat's options, services, read-aloud player, cascaded params)
    /// itself: the base hands its parameters on as plain ones, which would put those values among the
    /// unmatched attributes.
    /// </summary>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        var dictionary = ParametersCache ?? TakeParametersDictionary(parameters);
        var cascading = _cascadingProperties.GetOrAdd(GetType(), static type =>
        {
            var map = new Dictionary<string, PropertyInfo>();
            for (var t = type; t is not null && t != typeof(object); t = t.BaseType)
            {
                foreach (var property in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (property.CanWrite && property.IsDefined(typeof(CascadingParameterAttribute)) && property.IsDefined(typeof(ParameterAttribute)) is false)
                    {
                        map.TryAdd(property.Name, property);
                    }
                }
            }
            return map;
        });

        foreach (var (name, property) in cascading)
        {
            if (dictionary.Remove(name, out var value))
            {
                property.SetValue(this, value);
            }
        }

        ParametersCache = dictionary;
        return base.SetParametersAsync(ParameterView.Empty);
    }

    /// <summary>An AI service from the cascaded <see cref="BitAiServices"/>, else from DI.</summary>
    internal T? GetAiService<T>() where T : class
        => CascadedServices?.Find<T>() ?? _aiServiceProvider?.GetService(typeof(T)) as T;

    /// <summary>Asks for a re-render; bursts within the render interval collapse into one.</summary>
    internal void RequestRender()
    {
        if (IsDisposing) return;

        _renderScheduler ??= new BitAiRenderScheduler(() => IsDisposing ? Task.CompletedTask : InvokeAsync(StateHasChanged), Options.RenderInterval);
        _renderScheduler.Request();
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        IsDisposing = true;

        if (_renderScheduler is not null)
        {
            await _renderScheduler.DisposeAsync();
        }

        await base.DisposeAsync(disposing);
    }
}

/// <summary>Cascade helpers the params classes call on their components.</summary>
public static class BitAiComponentCascadeExtensions
{
    /// <summary>Gives the component a cascaded value unless the markup set that parameter.</summary>
    public static void TakeFromCascade<TComponent, TValue>(this TComponent component, string name, TValue value,
        Func<TComponent, TValue> getter, Action<TComponent, TValue> setter) where TComponent : BitComponentBase
    {
        if (component.IsSetByMarkupInternal(name) || EqualityComparer<TValue>.Default.Equals(getter(component), value)) return;

        setter(component, value);
    }
}
