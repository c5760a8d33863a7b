/*
 * Supplies the system's time zones once per process and a searchable dropdown that picks one of
 * them. BitTimeZones resolves an id in either naming scheme to the listed instance, and the picker
 * maps its Value through that lookup, so the button text and the selected option both come from
 * the shared list. Two fields hold the open state and the search text; the click, key and input
 * handlers change them and the render reads them. A pick writes Value, closes the list, clears the
 * search and then raises ValueChanged.
 */
namespace Bit.BlazorUI;

/// <summary>The time zones the pickers offer: the system's, each as one shared instance.</summary>
public static class BitTimeZones
{
    /// <summary>
    /// The list is read on first use and reused after that, so every caller gets the same
    /// TimeZoneInfo objects.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TimeZoneInfo>> _all = new(() => TimeZoneInfo.GetSystemTimeZones());

    public static IReadOnlyList<TimeZoneInfo> All => _all.Value;

    /// <summary>The listed zone of an id (IANA or Windows), or null.</summary>
    public static TimeZoneInfo? Find(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;

        // A direct match is tried first, ignoring case, so an id already in the system's own
        // scheme needs no conversion.
        var zone = All.FirstOrDefault(z => string.Equals(z.Id, id, StringComparison.OrdinalIgnoreCase));
        if (zone is not null) return zone;

        // Otherwise the id is converted to the other scheme and looked up again; for example,
        // "Europe/Berlin" becomes "W. Europe Standard Time" on a system that lists Windows ids.
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windowsId) || TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out windowsId))
        {
            zone = All.FirstOrDefault(z => string.Equals(z.Id, windowsId, StringComparison.OrdinalIgnoreCase));
        }
        // As a last resort, and only for the exact spellings "UTC" and "Etc/UTC", this takes the
        // first zone with a zero base offset whose id contains "UTC". Any other unmatched id gives
        // null.
        return zone ?? (id is "UTC" or "Etc/UTC" ? All.FirstOrDefault(z => z.BaseUtcOffset == TimeSpan.Zero && z.Id.Contains("UTC", StringComparison.OrdinalIgnoreCase)) : null);
    }

    /// <summary>The listed zone of a zone, or null.</summary>
    public static TimeZoneInfo? Find(TimeZoneInfo? zone) => zone is null ? null : Find(zone.Id);
}

/// <summary>Picks a time zone from a searchable list; Value is the zone's id (or the zone when TValue is TimeZoneInfo).</summary>
public class BitTimeZonePicker<TValue> : BitComponentBase
{
    /// <summary>
    /// _isOpen drives the list, aria-expanded and the opn class; _search only matters while the
    /// list is open and is cleared on a pick.
    /// </summary>
    private bool _isOpen;
    private string _search = string.Empty;

    [Parameter] public BitColorKind? Background { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool NoBorder { get; set; }
    [Parameter] public string? NoResultsText { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    /// <summary>Shows the list as a full-width sheet on small screens.</summary>
    [Parameter] public bool Responsive { get; set; }
    [Parameter] public string? ResponsiveCloseButtonAriaLabel { get; set; }
    [Parameter] public string? SearchBoxAriaLabel { get; set; }
    [Parameter] public string? SearchBoxPlaceholder { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue?> ValueChanged { get; set; }
    [Parameter] public System.Linq.Expressions.Expression<Func<TValue?>>? ValueExpression { get; set; }

    protected override string RootElementClass => "bit-tzp";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Background is { } b ? $"bit-tzp-bg-{Lower(b)}" : null)
                    .Register(() => Join(NoBorder ? "bit-tzp-nbd" : null, Responsive ? "bit-tzp-rsp" : null, _isOpen ? "bit-tzp-opn" : null));
    }

    /// <summary>
    /// Value is resolved on each read, so a zone from elsewhere or an id in the other scheme still
    /// marks the listed entry. Any other type, or an unknown id, gives null, and the button then
    /// shows Placeholder.
    /// </summary>
    private TimeZoneInfo? Selected => Value switch
    {
        TimeZoneInfo zone => BitTimeZones.Find(zone),
        string id => BitTimeZones.Find(id),
        _ => null
    };

    /// <summary>The zones whose name or id holds the search text.</summary>
    public IEnumerable<TimeZoneInfo> Filtered => BitTimeZones.All.Where(z => _search.Length == 0
        || z.DisplayName.Contains(_search, StringComparison.OrdinalIgnoreCase)
        || z.Id.Contains(_search, StringComparison.OrdinalIgnoreCase));

    private async Task PickAsync(TimeZoneInfo zone)
    {
        if (Disabled) return;

        // When TValue is TimeZoneInfo the zone itself is stored; otherwise the zone's id string is
        // stored.
        Value = (TValue?)(typeof(TValue) == typeof(TimeZoneInfo) ? zone : (object)zone.Id);
        // The list closes and the search resets before ValueChanged runs, so the next opening
        // starts unfiltered.
        _isOpen = false;
        _search = string.Empty;
        await ValueChanged.InvokeAsync(Value);
    }

    private void Toggle()
    {
        if (Disabled) return;
        _isOpen = !_isOpen;
    }

    private void HandleOnKeyDown(KeyboardEventArgs e)
    {
        // This handler is bound on the root, so Escape pressed on the button, the search box or
        // any option closes the list.
        if (e.IsPlainEscape()) _isOpen = false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var selected = Selected;
        OpenRoot(builder);
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDown));
        if (Label.HasValue(true))
        {
            builder.OpenElement(9, "label");
            builder.AddAttribute(10, "id", $"{_Id}-label");
            builder.AddAttribute(11, "for", $"{_Id}-button");
            builder.AddAttribute(12, "class", "bit-tzp-lbl");
            builder.AddContent(13, Label);
            builder.CloseElement();
        }
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "id", $"{_Id}-button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "bit-tzp-btn");
        builder.AddAttribute(18, "title", Title);
        builder.AddAttribute(19, "aria-haspopup", "listbox");
        builder.AddAttribute(20, "aria-expanded", _isOpen ? "true" : "false");
        // With a visible label, the label's for attribute names the button, so AriaLabel applies
        // only when no label is shown.
        builder.AddAttribute(21, "aria-label", Label.HasValue(true) ? null : AriaLabel);
        builder.AddAttribute(22, "disabled", Disabled);
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create(this, Toggle));
        builder.AddContent(24, selected?.DisplayName ?? Placeholder);
        builder.CloseElement();
        if (_isOpen)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "bit-tzp-cal");
            if (Responsive)
            {
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "type", "button");
                builder.AddAttribute(29, "class", "bit-tzp-cls");
                builder.AddAttribute(30, "aria-label", ResponsiveCloseButtonAriaLabel ?? "Close");
                builder.AddAttribute(31, "onclick", EventCallback.Factory.Create(this, Toggle));
                AddIcon(builder, 32, BitIconName.Cancel);
                builder.CloseElement();
            }
            builder.OpenElement(36, "input");
            builder.AddAttribute(37, "type", "search");
            builder.AddAttribute(38, "class", "bit-tzp-src");
            builder.AddAttribute(39, "value", _search);
            builder.AddAttribute(40, "placeholder", SearchBoxPlaceholder);
            builder.AddAttribute(41, "aria-label", SearchBoxAriaLabel ?? SearchBoxPlaceholder);
            builder.AddAttribute(42, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _search = e.Value?.ToString() ?? string.Empty));
            builder.CloseElement();
            builder.OpenElement(43, "ul");
            builder.AddAttribute(44, "role", "listbox");
            builder.AddAttribute(45, "aria-labelledby", Label.HasValue(true) ? $"{_Id}-label" : null);
            // Filtered is lazy, so this flag tells whether anything was listed without running the
            // filter twice.
            var any = false;
            foreach (var zone in Filtered)
            {
                any = true;
                builder.OpenElement(46, "li");
                // Options are keyed by id so they keep their elements as the filter adds and
                // removes entries around them.
                builder.SetKey(zone.Id);
                builder.AddAttribute(47, "role", "option");
                builder.AddAttribute(48, "tabindex", "0");
                builder.AddAttribute(49, "aria-selected", zone == selected ? "true" : "false");
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create(this, () => PickAsync(zone)));
                // Enter or Space picks the focused option; other keys, Escape included, fall
                // through to the root handler.
                builder.AddAttribute(51, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key is "Enter" or " " ? PickAsync(zone) : Task.CompletedTask));
                builder.AddContent(52, zone.DisplayName);
                builder.CloseElement();
            }
            if (any is false)
            {
                builder.OpenElement(53, "li");
                builder.AddAttribute(54, "class", "bit-tzp-nrs");
                builder.AddContent(55, NoResultsText);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
