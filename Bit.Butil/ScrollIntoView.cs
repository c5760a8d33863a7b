using System.Reflection;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Bit.Butil;

public enum ScrollLogicalPosition
{
    Start,
    Center,
    End,
    Nearest
}

public enum ScrollBehavior
{
    Auto,
    Smooth,
    Instant
}

/// <summary>
/// The options of the browser's element.scrollIntoView.
/// </summary>
public class ScrollIntoViewOptions
{
    [JsonConverter(typeof(JsonStringEnumConverter<ScrollBehavior>))]
    public ScrollBehavior Behavior { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter<ScrollLogicalPosition>))]
    public ScrollLogicalPosition Block { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter<ScrollLogicalPosition>))]
    public ScrollLogicalPosition Inline { get; set; } = ScrollLogicalPosition.Nearest;
}

public static class ElementReferenceScrollExtensions
{
    /// <summary>
    /// Scrolls the page so that the element is in view, through the JS runtime the element was rendered with.
    /// </summary>
    public static ValueTask ScrollIntoView(this ElementReference element, ScrollIntoViewOptions? options = null)
    {
        // The renderer's element context holds its JS runtime (as the framework's FocusAsync reads it).
        var js = element.Context?.GetType().GetProperty("JSRuntime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.GetValue(element.Context) as IJSRuntime
            ?? throw new InvalidOperationException("The element has not been rendered by an interactive renderer.");

        return ButilModule.InvokeVoid(js, "scrollIntoView", element, options ?? new ScrollIntoViewOptions());
    }
}
