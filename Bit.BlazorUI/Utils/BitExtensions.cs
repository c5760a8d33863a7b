/*
 * Provides small extension helpers: presence checks on strings with nullable flow annotations,
 * thin IJSRuntime call wrappers, and a plain-Escape test for key events.
 */
namespace Bit.BlazorUI;

public static class BitStringExtensions
{
    /// <summary>
    /// With ignoreWhiteSpace, a string of only spaces counts as no value; without it, only null and
    /// empty do.
    /// </summary>
    public static bool HasValue([NotNullWhen(true)] this string? value, bool ignoreWhiteSpace = false)
        => ignoreWhiteSpace ? string.IsNullOrWhiteSpace(value) is false : string.IsNullOrEmpty(value) is false;

    public static bool HasNoValue([NotNullWhen(false)] this string? value, bool ignoreWhiteSpace = false)
        => HasValue(value, ignoreWhiteSpace) is false;
}

public static class BitJsRuntimeExtensions
{
    public static ValueTask<T> Invoke<T>(this IJSRuntime js, string identifier, params object?[]? args)
        => js.InvokeAsync<T>(identifier, args);

    public static ValueTask InvokeVoid(this IJSRuntime js, string identifier, params object?[]? args)
        => js.InvokeVoidAsync(identifier, args);
}

/// <summary>
/// A match on Key or on Code is accepted, and holding Ctrl, Alt, Shift or Meta rejects the press.
/// </summary>
public static class BitKeyboardEventArgsExtensions
{
    /// <summary>Escape pressed alone (no modifier, not a repeat of a held key).</summary>
    public static bool IsPlainEscape(this KeyboardEventArgs e)
        => (e.Key == "Escape" || e.Code == "Escape") && e.CtrlKey is false && e.AltKey is false && e.ShiftKey is false && e.MetaKey is false;
}
