namespace Bit.BlazorUI;

/// <summary>
/// Merges a suggestion's <c>IconClasses</c> into the <c>Icon</c> slot of the Class styles
/// the component already renders, so the two concerns stay separate properties in the
/// suggestion and in the code.
/// </summary>
internal static class BitAiIconClasses
{
    /// <summary>
    /// Icon classes come first. A null or empty slot class returns iconClasses unchanged, even when
    /// that is null. A null iconClasses with a slot class gives " x", because string concatenation
    /// treats null as empty.
    /// </summary>
    internal static string? Join(string? iconClasses, string? classes)
    {
        // Without this, "fa-star" with no slot class would turn into "fa-star " with a trailing
        // space.
        if (string.IsNullOrEmpty(classes)) return iconClasses;

        return iconClasses + " " + classes;
    }

    /// <summary>
    /// Every slot is copied across so that only Icon differs from the caller's styles. A null
    /// classes still yields an instance that carries just the icon classes.
    /// </summary>
    internal static BitButtonClassStyles With(string? iconClasses, BitButtonClassStyles? classes)
        => new()
        {
            Root = classes?.Root,
            Icon = Join(iconClasses, classes?.Icon),
            Container = classes?.Container,
            Primary = classes?.Primary,
            Secondary = classes?.Secondary,
            HiddenContent = classes?.HiddenContent,
            LoadingContainer = classes?.LoadingContainer,
            Spinner = classes?.Spinner,
            LoadingLabel = classes?.LoadingLabel,
        };

    /// <summary>
    /// Same merge for the action button's own set of slots.
    /// </summary>
    internal static BitActionButtonClassStyles With(string? iconClasses, BitActionButtonClassStyles? classes)
        => new()
        {
            Root = classes?.Root,
            Icon = Join(iconClasses, classes?.Icon),
            Content = classes?.Content,
            LoadingLabel = classes?.LoadingLabel,
            Spinner = classes?.Spinner,
        };

    /// <summary>
    /// Same merge for the toggle button, including its CheckMark and Checked slots.
    /// </summary>
    internal static BitToggleButtonClassStyles With(string? iconClasses, BitToggleButtonClassStyles? classes)
        => new()
        {
            Root = classes?.Root,
            CheckMark = classes?.CheckMark,
            Icon = Join(iconClasses, classes?.Icon),
            Checked = classes?.Checked,
            HiddenContent = classes?.HiddenContent,
            LoadingContainer = classes?.LoadingContainer,
            LoadingLabel = classes?.LoadingLabel,
            Spinner = classes?.Spinner,
            Text = classes?.Text,
        };

    /// <summary>
    /// Same merge for the tag. Only Icon is joined; SecondaryIcon, SelectedIcon and DismissIcon are
    /// copied unchanged.
    /// </summary>
    internal static BitTagClassStyles With(string? iconClasses, BitTagClassStyles? classes)
        => new()
        {
            Root = classes?.Root,
            Content = classes?.Content,
            Label = classes?.Label,
            Text = classes?.Text,
            SecondaryText = classes?.SecondaryText,
            Icon = Join(iconClasses, classes?.Icon),
            Image = classes?.Image,
            SecondaryIcon = classes?.SecondaryIcon,
            Selected = classes?.Selected,
            SelectedIcon = classes?.SelectedIcon,
            DismissButton = classes?.DismissButton,
            DismissIcon = classes?.DismissIcon,
        };
}

/// <summary>
/// Memoises one slot's merged <c>ClassStyles</c>. Each call site holds its own instance,
/// so nothing here is static and nothing needs to outlive the renderer that owns it.
/// </summary>
/// <remarks>
/// Required, not a micro-optimisation. The components key their class names on the
/// <c>ClassStyles</c> instance, and a fresh instance on every parent render discards that
/// cache. The merged instance is recreated only when its inputs change.
///
/// The classes are compared by reference and the icon string by value.
/// </remarks>
internal struct BitAiIconClassesCache<TClassStyles> where TClassStyles : class
{
    /// <summary>
    /// Kept to compare by reference against the next call's classes.
    /// </summary>
    private TClassStyles? _classes;
    private string? _iconClasses;
    /// <summary>
    /// Null means nothing has been merged yet, so the first call always runs merge.
    /// </summary>
    private TClassStyles? _merged;

    /// <summary>
    /// This is a mutable struct, so the owner must hold it in a field and call it in place. A copy
    /// would keep its own cache and miss every time.
    /// </summary>
    internal TClassStyles Get(string? iconClasses, TClassStyles? classes, Func<string?, TClassStyles?, TClassStyles> merge)
    {
        // Reference equality means a caller that builds a new classes object on each render gets a
        // new merged instance each time.
        if (_merged is not null && ReferenceEquals(_classes, classes) && string.Equals(_iconClasses, iconClasses, StringComparison.Ordinal))
        {
            return _merged;
        }

        _classes = classes;
        _iconClasses = iconClasses;

        // Returns the cached instance from now on until classes or iconClasses change.
        return _merged = merge(iconClasses, classes);
    }
}
