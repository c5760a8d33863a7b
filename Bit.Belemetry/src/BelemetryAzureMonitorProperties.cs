using System.Diagnostics.CodeAnalysis;

namespace Bit.Belemetry;

/// <summary>
/// An Azure Monitor record's property view: the OpenTelemetry attributes plus the few values the
/// schema adds as well.
/// </summary>
/// <remarks>
/// A span's record keeps its attributes, with the error status message under <c>message</c>.
/// A named event keeps its body under <c>message</c>; a plain log message keeps its
/// <c>CategoryName</c>. An exception row keeps every attribute outside <c>exception.*</c>.
/// A page view, a web vital and a page visit consume the attributes their columns hold; a page
/// visit adds <c>PageName</c> and, where known, <c>PageUrl</c>. Otherwise every attribute is a
/// custom dimension.
/// </remarks>
internal readonly struct BelemetryAzureMonitorProperties
{
    /// <summary>
    /// The record's attributes; which of them surface is decided per key by IsProperty, so context
    /// attributes never appear.
    /// </summary>
    private readonly BelemetryAttributes _attributes;

    // The attributes the table's named columns hold, not its property bag.
    private readonly Func<string, bool>? _consumed;

    // Up to two values the record adds beside its attributes.
    private readonly KeyValuePair<string, string>? _added;
    private readonly KeyValuePair<string, string>? _addedToo;

    private BelemetryAzureMonitorProperties(
        BelemetryAttributes attributes,
        Func<string, bool>? consumed = null,
        string? key = null,
        string? value = null,
        string? keyToo = null,
        string? valueToo = null)
    {
        _attributes = attributes;
        _consumed = consumed;
        _added = null;
        _addedToo = null;

        // An added value is kept only when non-empty and not shadowed by a custom attribute of the
        // same key, so an attribute always wins and no key is ever emitted twice.
        if (key is not null && !string.IsNullOrEmpty(value)
            && !HasAttribute(key))
        {
            _added = new KeyValuePair<string, string>(key, value);
        }
        if (keyToo is not null && !string.IsNullOrEmpty(valueToo)
            && !HasAttribute(keyToo))
        {
            _addedToo = new KeyValuePair<string, string>(keyToo, valueToo);
        }
    }

    /// <summary>
    /// The properties of a span's own record — a request or a dependency — with the error
    /// status message under <c>message</c>.
    /// </summary>
    public static BelemetryAzureMonitorProperties OfSpan(BelemetrySpan span)
    {
        // Only an error status contributes its message; an OK or unset span gets no message entry
        // even if StatusMessage is set.
        string? statusMessage = span.Status == BelemetryStatusCode.Error
            ? span.StatusMessage : null;

        return new BelemetryAzureMonitorProperties(
            span.Attributes, null, "message", statusMessage, null, null);
    }

    /// <summary>A request's or a dependency's own record: the span's attributes, as they stand.</summary>
    public static BelemetryAzureMonitorProperties Of(BelemetryAttributes attributes) =>
        new(attributes);

    /// <summary>An exception's record: the attributes outside <c>exception.*</c>.</summary>
    public static BelemetryAzureMonitorProperties OfException(BelemetryAttributes attributes) =>
        new(attributes, _exceptionFields);

    /// <summary>A log record's approximation of one of the schema's standard rows.</summary>
    public static BelemetryAzureMonitorProperties OfLog(BelemetryLogRecord log)
    {
        BelemetryAttributes attributes = log.Attributes;

        // An exception takes precedence over any event name, so a named event with an exception
        // becomes an exception row.
        if (log.HasException)
        {
            return OfException(attributes);
        }

        switch (log.EventName)
        {
            case "browser.page_view":
                return new BelemetryAzureMonitorProperties(attributes, _pageViewFields);

            case "browser.web_vital":
                return new BelemetryAzureMonitorProperties(attributes, _webVitalFields);

            case "browser.page_visit_time":
            {
                string? url = attributes.GetString("url.full");
                // PageName falls back body, then page.title, then url.template, then url.path,
                // then "page"; an empty string counts as missing for all but url.path.
                string name = log.Body is { Length: > 0 } body ? body
                    : attributes.GetString("page.title") is { Length: > 0 } title ? title
                    : attributes.GetString("url.template") is { Length: > 0 } template ? template
                    : attributes.GetString("url.path") ?? "page";

                // A page visit's rows carry PageName, and PageUrl only when the page location is known.
                return new BelemetryAzureMonitorProperties(
                    attributes,
                    url is null ? _pageVisitFields : _pageVisitFieldsWithUrl,
                    "PageName", name, "PageUrl", url);
            }
        }

        // A named event with a null or empty body adds no message; an unnamed log adds its scope
        // name as CategoryName.
        return log.EventName is { Length: > 0 }
            ? new BelemetryAzureMonitorProperties(attributes, key: "message", value: log.Body)
            : new BelemetryAzureMonitorProperties(
                attributes, key: "CategoryName", value: log.Scope.Name);
    }

    // The properties in string form, with the record's own entries winning a key. Context
    // attributes are kept out entirely — Application Insights keeps its own context separate from
    // its custom dimensions.
    public bool TryGetValue(string key, [NotNullWhen(true)] out string? value)
    {
        // Attributes are checked before the added values, matching the constructor's rule that an
        // attribute shadows an added key.
        if (IsProperty(key) && _attributes.TryGetValue(key, out object? attribute))
        {
            value = BelemetryAttributes.ToInvariantString(attribute);
            return true;
        }

        KeyValuePair<string, string>? added = _added;
        if (added is { Key: var addedKey, Value: var addedValue } && addedKey == key)
        {
            value = addedValue;
            return true;
        }

        added = _addedToo;
        if (added is { Key: var addedTooKey, Value: var addedTooValue } && addedTooKey == key)
        {
            value = addedTooValue;
            return true;
        }

        value = null;
        return false;
    }

    public Enumerator GetEnumerator() => new(this);

    // Whether an attribute is a custom property: neither context nor held by one of the record's columns.
    private bool IsProperty(string key) =>
        !BelemetryAzureMonitorEnvelopeSerializer.IsContextAttribute(key)
        && !(_consumed?.Invoke(key) ?? false);

    private bool HasAttribute(string key) => IsProperty(key) && _attributes.Contains(key);

    private static readonly Func<string, bool> _exceptionFields = key => key.StartsWith("exception.", StringComparison.Ordinal);
    private static readonly Func<string, bool> _pageViewFields = key =>
        key == "url.full" || key == "page.title";
    private static readonly Func<string, bool> _webVitalFields = key =>
        key == "web_vital.name" || key == "web_vital.value";
    private static readonly Func<string, bool> _pageVisitFields = key =>
        key == "url.full"
        || key == "url.path"
        || key == "page.title"
        || key == "page.visit.duration"
        || key == "PageName";
    /// <summary>
    /// PageName and PageUrl are listed as consumed so that an attribute with either name can't
    /// shadow the value the record adds; PageUrl is consumed only when a URL is added.
    /// </summary>
    private static readonly Func<string, bool> _pageVisitFieldsWithUrl =
        key => _pageVisitFields(key) || key == "PageUrl";

    public struct Enumerator : IDisposable
    {
        private readonly BelemetryAzureMonitorProperties _properties;
        private readonly IEnumerator<KeyValuePair<string, object?>> _attributes;
        private int _added;

        internal Enumerator(BelemetryAzureMonitorProperties properties)
        {
            _properties = properties;
            _attributes = properties._attributes.GetEnumerator();
        }

        public KeyValuePair<string, string> Current { readonly get; private set; }

        public bool MoveNext()
        {
            // The attributes are drained first; once _added leaves zero, no further attribute is
            // read, so the added values always come last.
            while (_added == 0 && _attributes.MoveNext())
            {
                (string key, object? value) = _attributes.Current;
                if (_properties.IsProperty(key))
                {
                    Current = new KeyValuePair<string, string>(
                        key, BelemetryAttributes.ToInvariantString(value));
                    return true;
                }
            }

            while (_added < 2)
            {
                // _added counts 0 → first added value, 1 → second; it ends at 2, so repeated
                // MoveNext calls after the end keep returning false.
                KeyValuePair<string, string>? added = _added++ == 0
                    ? _properties._added : _properties._addedToo;
                if (added is not null)
                {
                    Current = added.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The attribute enumerator is owned here; a foreach over the struct disposes it.
        /// </summary>
        public readonly void Dispose() => _attributes.Dispose();
    }
}
