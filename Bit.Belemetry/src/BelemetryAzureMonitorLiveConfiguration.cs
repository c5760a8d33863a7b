/*
 * Turns a Live Metrics collection configuration in JSON into document streams and derived metrics,
 * then matches telemetry items against them and writes the outgoing points and error signals.
 * Parse walks QuotaInfo, DocumentStreams and Metrics in that order. A malformed definition is
 * recorded as an Error and skipped, and Parse throws only on invalid JSON, a non-object root or a
 * filter exception other than FormatException. When a definition's text is unchanged, Parse reuses
 * the stream or metric from the previous configuration, so its quota buckets and running
 * aggregation survive a refresh. At run time, Sample and Project feed the streams and metrics, and
 * WriteMetrics and WriteErrors drain what has built up since the last write.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// The configuration of the Live Metrics collection, parsed from the <c>LiveMetrics_GetCollectionConfiguration</c> operation of
/// monitoring.azure.com: the document streams with their filter groups, and the metrics derived from the telemetry. It only knows the
/// telemetry types that Belemetry streams (requests, dependencies, exceptions, events and traces); a document stream or a metric about a
/// telemetry type that Belemetry does not stream fails to be created.
/// </summary>
internal sealed class BelemetryAzureMonitorLiveConfiguration
{
    /// <summary>
    /// Has compares streams by reference, so a stream that Parse reused from the previous
    /// configuration still counts as part of this one.
    /// </summary>
    private readonly DocumentStream[] _streams;
    private readonly DerivedMetric[] _metrics;
    private readonly Error[] _errors;
    /// <summary>
    /// Bit mask of the wanted telemetry types, with bit (int)type set when some stream group or
    /// metric takes that type, so Takes can answer without scanning.
    /// </summary>
    private readonly int _types;
    /// <summary>
    /// Maps a metric id to the first projection error seen since the last WriteErrors; TryAdd keeps
    /// that first message and ignores later ones.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _failures = new(StringComparer.Ordinal);

    private BelemetryAzureMonitorLiveConfiguration(string etag, DocumentStream[] streams, DerivedMetric[] metrics, Error[] errors)
    {
        ETag = etag;
        _streams = streams;
        _metrics = metrics;
        _errors = errors;
        // Each stream has already ORed in the bits of its own filter groups.
        foreach (var stream in streams) _types |= stream.Types;
        // A metric takes exactly one telemetry type, so it adds a single bit.
        foreach (var metric in metrics) _types |= 1 << (int)metric.Type;
    }

    public string ETag { get; }

    /// <summary>
    /// Parses a collection configuration. An unmodified <paramref name="previous"/> document stream or derived metric is carried over with
    /// its token-bucket and aggregation state intact.
    /// </summary>
    public static BelemetryAzureMonitorLiveConfiguration Parse(byte[] json, string etag, TimeProvider? time = null,
        BelemetryAzureMonitorLiveConfiguration? previous = null)
    {
        // A caller can pass another TimeProvider to drive the quota buckets; otherwise the system
        // clock is used.
        time ??= TimeProvider.System;
        // Each value kept past this method is copied out as a string or number, so disposing the
        // document at the end leaves nothing pointing into it.
        using var document = JsonDocument.Parse(json);

        var root = document.RootElement;
        // Only a non-object root throws here; any other problem further down becomes an Error
        // entry.
        if (root.ValueKind is not JsonValueKind.Object)
            throw new JsonException("The collection configuration is not a JSON object.");

        var errors = new List<Error>();
        // A missing QuotaInfo makes Property return null, and ReadQuota then falls back to its
        // defaults.
        var (initialQuota, maxQuota, accrualRate) = ReadQuota(Property(root, "QuotaInfo"));

        var streams = new List<DocumentStream>();
        // When DocumentStreams is missing or not an array, Items yields nothing, so the
        // configuration has no streams and records no error.
        foreach (var definition in Items(Property(root, "DocumentStreams")))
        {
            var id = String(Property(definition, "Id"));
            // A missing, non-string or empty Id all land here, and the error carries an empty id.
            if (string.IsNullOrEmpty(id))
            {
                errors.Add(new Error("DocumentStreamFailureToCreate", "A document stream must have an id.",
                    "DocumentStreamInfoId", string.Empty));
                continue;
            }

            // The first definition with a given id wins, and each later one is reported as a
            // duplicate.
            if (streams.Any(s => s.Id == id))
            {
                errors.Add(new Error("DocumentStreamDuplicateIds", $"Duplicate document stream id: {id}",
                    "DocumentStreamInfoId", id));
                continue;
            }

            var groups = Property(definition, "DocumentFilterGroups");
            // IsList accepts a missing or JSON-null value as an empty list, so the null-forgiving
            // Value below is reached only for a present element of another kind.
            if (IsList(groups) is false)
            {
                errors.Add(new Error("DocumentStreamFailureToCreate", $"The filter groups are not a list ({groups!.Value.ValueKind}).",
                    "DocumentStreamInfoId", id));
                continue;
            }

            var filterGroups = new List<(BelemetryAzureMonitorLiveTelemetryType, BelemetryAzureMonitorLiveFilter[])>();
            // The index starts at -1 and is incremented at the top of the loop, so it still counts
            // groups that are skipped. The third group in the array reports as group 2.
            var index = -1;
            foreach (var group in Items(groups))
            {
                index++;
                // EnumName turns a name or a number into the TelemetryType spelling.
                // ToTelemetryType then keeps only the five streamed types, so Metric,
                // PerformanceCounter or an unknown value gives null.
                var type = EnumName<TelemetryType>(Property(group, "TelemetryType"));
                var telemetryType = ToTelemetryType(type);
                if (telemetryType is null)
                {
                    errors.Add(new Error("DocumentStreamFailureToCreate", $"The telemetry type '{type}' is not supported: Belemetry streams no samples of it.",
                        "DocumentStreamInfoId", id));
                    // Only this group is dropped; the stream is still created with its other
                    // groups, and a stream whose groups all fail exists but takes nothing.
                    continue;
                }

                // A group's Filters value is an object that wraps its own Filters list; a missing
                // or null object passes and yields an empty filter list.
                var filters = Property(group, "Filters");
                if (IsObject(filters) is false)
                {
                    errors.Add(new Error("DocumentStreamFailureToCreateFilterUnexpected",
                        $"Filter group {index}: the filters are not an object ({filters!.Value.ValueKind}).",
                        "DocumentStreamInfoId", id));
                    continue;
                }

                // Stream filter errors drop only the offending group, whereas a metric filter
                // error rejects the whole metric.
                if (TryCreateFilters(telemetryType.Value, Property(filters, "Filters"), out var creators, out var error))
                    filterGroups.Add((telemetryType.Value, creators));
                else
                    errors.Add(new Error("DocumentStreamFailureToCreateFilterUnexpected", $"Filter group {index}: {error}",
                        "DocumentStreamInfoId", id));
            }

            // The quota numbers are prefixed to the raw JSON, so a quota change alone counts as a
            // changed definition and gives fresh buckets. Invariant culture keeps the text stable,
            // for example "3 30 0.5 {...}".
            var definitionText = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{initialQuota} {maxQuota} {accrualRate} {definition.GetRawText()}");
            // Reuse needs exact text equality, so a change only in whitespace or property order
            // still builds a new stream with new buckets.
            var previousStream = previous?.FindStream(id);
            streams.Add(previousStream is not null && previousStream.Definition == definitionText ? previousStream :
                new DocumentStream(id, definitionText, filterGroups.ToArray(), initialQuota, maxQuota, accrualRate, time));
        }

        var metrics = new List<DerivedMetric>();
        // As with streams, a missing or non-array Metrics value gives no metrics and no error.
        foreach (var definition in Items(Property(root, "Metrics")))
        {
            var id = String(Property(definition, "Id"));
            if (string.IsNullOrEmpty(id))
            {
                errors.Add(new Error("MetricFailureToCreate", "A metric must have an id.", "MetricId", string.Empty));
                continue;
            }

            if (metrics.Any(m => m.Id == id))
            {
                errors.Add(new Error("MetricDuplicateIds", $"Duplicate metric id: {id}", "MetricId", id));
                continue;
            }

            var telemetryTypeText = EnumName<TelemetryType>(Property(definition, "TelemetryType"));
            var telemetryType = ToTelemetryType(telemetryTypeText);
            if (telemetryType is null)
            {
                errors.Add(new Error("MetricTelemetryTypeUnsupported",
                    $"The telemetry type '{telemetryTypeText}' is not supported: Belemetry has no items of it.", "MetricId", id));
                continue;
            }

            var projection = String(Property(definition, "Projection"));
            // A missing or non-string projection is null and is rejected here, so TryProject can
            // rely on a non-null projection.
            if (projection is null || IsSupportedProjection(telemetryType.Value, projection) is false)
            {
                errors.Add(new Error("MetricFailureToCreate", $"The projection '{projection}' is not supported for the telemetry type {telemetryType}.",
                    "MetricId", id));
                continue;
            }

            var aggregationText = EnumName<Aggregation>(Property(definition, "Aggregation"));
            // Named needs the exact enum spelling, which EnumName returns for known names in any
            // case; an unknown name passes through EnumName unchanged and fails here.
            if (Named<Aggregation>(aggregationText) is not { } aggregation)
            {
                errors.Add(new Error("MetricFailureToCreate", $"The aggregation '{aggregationText}' is not supported.", "MetricId", id));
                continue;
            }

            // Filter groups are OR'ed: an item matches the metric if one group's filters all hold.
            var groups = Property(definition, "FilterGroups");
            // Unlike a stream, a metric is rejected as a whole by its first bad group; missing or
            // null groups mean no groups, and Matches then accepts every item of the type.
            var groupError = IsList(groups) ? null : $"The filter groups are not a list ({groups!.Value.ValueKind}).";
            var filterGroups = new List<BelemetryAzureMonitorLiveFilter[]>();
            // i is incremented only after a group builds, and the loop stops at the first failure,
            // so i equals the index of the failing group.
            var i = 0;
            foreach (var group in Items(groups))
            {
                if (group.ValueKind is not JsonValueKind.Object)
                {
                    groupError = $"Filter group {i}: it is not an object ({group.ValueKind}).";
                    break;
                }

                if (TryCreateFilters(telemetryType.Value, Property(group, "Filters"), out var creators, out var error))
                    filterGroups.Add(creators);
                else
                {
                    groupError = $"Filter group {i}: {error}";
                    break;
                }

                i++;
            }

            if (groupError is not null)
            {
                errors.Add(new Error("MetricFailureToCreateFilterUnexpected", groupError, "MetricId", id));
                continue;
            }

            var metricDefinition = definition.GetRawText();
            var previousMetric = previous?.FindMetric(id);
            // A metric's definition is its raw JSON alone, since quotas do not apply to metrics;
            // an equal text keeps the running aggregation.
            metrics.Add(previousMetric is not null && previousMetric.Definition == metricDefinition ? previousMetric :
                new DerivedMetric(id, metricDefinition, telemetryType.Value, filterGroups.ToArray(), projection, aggregation));
        }

        return new BelemetryAzureMonitorLiveConfiguration(etag, streams.ToArray(), metrics.ToArray(), errors.ToArray());
    }

    /// <summary>
    /// Baseline while the server-side configuration cannot be read: no document stream and no derived metric, but a signal about it.
    /// </summary>
    public static BelemetryAzureMonitorLiveConfiguration Unreadable(string etag, string reason)
        => new(etag, [], [], [new Error("CollectionConfigurationFailureToCreateUnexpected", $"The collection configuration could not be read: {reason}",
            string.Empty, string.Empty)]);

    /// <summary>
    /// Does a document stream or a derived metric take items of this telemetry type?
    /// </summary>
    public bool Takes(BelemetryAzureMonitorLiveTelemetryType type) => (_types & (1 << (int)type)) is not 0;

    /// <summary>
    /// The document streams for which this telemetry item is sampled; null when none of them wants it.
    /// </summary>
    public List<DocumentStream>? Sample(BelemetryAzureMonitorLiveItem item)
    {
        // The list is allocated only when a first stream accepts the item, so an unwanted item
        // allocates nothing. Each matching stream spends its own token, and a stream whose bucket
        // is empty is left out.
        List<DocumentStream>? sampled = null;
        foreach (var stream in _streams)
            if (stream.TryTake(item))
                (sampled ??= []).Add(stream);

        return sampled;
    }

    /// <summary>
    /// Are all these document streams part of this configuration?
    /// </summary>
    public bool Has(IReadOnlyList<DocumentStream> streams)
    {
        // DocumentStream does not override Equals, so IndexOf finds only the same instances; an
        // empty list returns true.
        foreach (var stream in streams)
            if (Array.IndexOf(_streams, stream) < 0)
                return false;

        return true;
    }

    /// <summary>
    /// Adds this telemetry item to the derived metrics it matters for.
    /// </summary>
    public void Project(BelemetryAzureMonitorLiveItem item)
    {
        // Every metric whose type and filter groups match is updated independently; a projection
        // failure skips only that metric.
        foreach (var metric in _metrics)
        {
            if (metric.Matches(item) is false)
                continue;

            if (metric.TryProject(item, out var value, out var error))
                metric.Add(value, item.ItemCount);
            else
                _failures.TryAdd(metric.Id, error);
        }
    }

    /// <summary>
    /// Writes the live point metrics, with their item count as their weight, and takes the aggregations away.
    /// </summary>
    public void WriteMetrics(Utf8JsonWriter w)
    {
        // Take resets each metric, so each point covers only the items since the previous write; a
        // metric with no items is still written, with Value 0 and Weight 0.
        foreach (var metric in _metrics)
        {
            w.WriteStartObject();
            w.WriteString("Name", metric.Id);
            var (value, items) = metric.Take();
            // Utf8JsonWriter rejects NaN and infinities, so a sum that overflowed to infinity is
            // written as 0.
            w.WriteNumber("Value", double.IsFinite(value) ? value : 0);
            // Items is a double; capping it before the cast keeps a large weight in range, so 3e9
            // items are written as 2147483647.
            w.WriteNumber("Weight", (int)Math.Min(items, int.MaxValue));
            w.WriteEndObject();
        }
    }

    /// <summary>
    /// Writes the configuration signals: what did not build at the configuration refresh, and what failed to project since last time.
    /// </summary>
    public void WriteErrors(Utf8JsonWriter w)
    {
        // Build errors are written again on every call for as long as this configuration is in
        // use, whereas projection failures below are written once and then removed.
        foreach (var error in _errors)
            WriteError(w, error);

        // TryRemove writes each failure once. A failure that Project adds again after removal
        // shows up in the next write, and an id another thread already removed is skipped.
        foreach (var id in _failures.Keys)
            if (_failures.TryRemove(id, out var message))
                WriteError(w, new Error("MetricFailureToCreate", message, "MetricId", id));
    }

    private void WriteError(Utf8JsonWriter w, Error error)
    {
        w.WriteStartObject();
        w.WriteString("CollectionConfigurationErrorType", error.Type);
        w.WriteString("Message", error.Message);
        w.WriteString("FullException", string.Empty);
        w.WriteStartArray("Data");

        // The id entry is left out only when the key is empty, as in Unreadable; a missing-id
        // error still writes its key with an empty value.
        if (error.Key.Length > 0)
        {
            w.WriteStartObject();
            w.WriteString("key", error.Key);
            w.WriteString("value", error.Id);
            w.WriteEndObject();
        }

        // Every signal carries the ETag of the configuration it belongs to.
        w.WriteStartObject();
        w.WriteString("key", nameof(ETag));
        w.WriteString("value", ETag);
        w.WriteEndObject();

        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// A missing or null filter list succeeds with an empty array. The first filter that throws
    /// FormatException stops the loop and gives its message, and any other exception from Create
    /// propagates out of Parse.
    /// </summary>
    private static bool TryCreateFilters(BelemetryAzureMonitorLiveTelemetryType type, JsonElement? list, out BelemetryAzureMonitorLiveFilter[] filters,
        out string error)
    {
        if (IsList(list) is false)
        {
            filters = [];
            error = $"The filters are not a list ({list!.Value.ValueKind}).";
            return false;
        }

        var creators = new List<BelemetryAzureMonitorLiveFilter>();
        foreach (var filter in Items(list))
        {
            try
            {
                creators.Add(BelemetryAzureMonitorLiveFilter.Create(type,
                    String(Property(filter, "FieldName")),
                    EnumName<BelemetryAzureMonitorLiveFilter.Predicate>(Property(filter, "Predicate")),
                    String(Property(filter, "Comparand"))));
            }
            catch (FormatException ex)
            {
                filters = [];
                error = ex.Message;
                return false;
            }
        }

        filters = creators.ToArray();
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// <c>Count()</c> and custom dimensions are supported for every telemetry type; <c>Duration</c> only for requests and dependencies.
    /// </summary>
    private static bool IsSupportedProjection(BelemetryAzureMonitorLiveTelemetryType type, string projection)
    {
        // Matching is exact and case-sensitive, as for the other two forms.
        if (projection is "Count()")
            return true;

        // The or-pattern binds to type alone, so this reads as a Duration projection on a request
        // or dependency.
        if (projection is "Duration" && type is BelemetryAzureMonitorLiveTelemetryType.Request or BelemetryAzureMonitorLiveTelemetryType.Dependency)
            return true;

        // Any non-empty name after the prefix is accepted; "CustomDimensions." on its own is
        // rejected.
        if (projection.StartsWith("CustomDimensions.", StringComparison.Ordinal) && projection.Length > "CustomDimensions.".Length)
            return true;

        return false;
    }

    private static (double InitialQuota, double MaxQuota, double AccrualRatePerSecond) ReadQuota(JsonElement? info)
    {
        // Both MaxQuota and QuotaAccrualRatePerSec must be finite, non-negative numbers, or all
        // three values fall back to the defaults, even when some were given.
        if (Number(Property(info, "MaxQuota")) is { } max && max >= 0
            && Number(Property(info, "QuotaAccrualRatePerSec")) is { } accrualRate && accrualRate >= 0)
        {
            // A missing initial quota becomes min(3, max), and any initial quota is clamped to
            // max. MaxQuota 2 with no InitialQuota starts at 2, and InitialQuota 10 with MaxQuota
            // 5 starts at 5.
            var initial = Number(Property(info, "InitialQuota")) is { } i && i >= 0 ? i : Math.Min(3, max);
            return (Math.Min(initial, max), max, accrualRate);
        }

        // The default quotas of the Live Metrics API.
        return (3, 30, 0.5);
    }

    /// <summary>
    /// Metric and PerformanceCounter fall through to null along with unknown names, which makes
    /// definitions about them fail.
    /// </summary>
    private static BelemetryAzureMonitorLiveTelemetryType? ToTelemetryType(string? name)
        => Named<TelemetryType>(name) switch
        {
            TelemetryType.Request => BelemetryAzureMonitorLiveTelemetryType.Request,
            TelemetryType.Dependency => BelemetryAzureMonitorLiveTelemetryType.Dependency,
            TelemetryType.Exception => BelemetryAzureMonitorLiveTelemetryType.Exception,
            TelemetryType.Event => BelemetryAzureMonitorLiveTelemetryType.Event,
            TelemetryType.Trace => BelemetryAzureMonitorLiveTelemetryType.Trace,
            _ => null
        };

    /// <summary>
    /// Parse calls this on the previous configuration to find an instance to reuse.
    /// </summary>
    private DocumentStream? FindStream(string id) => Array.Find(_streams, s => s.Id == id);

    private DerivedMetric? FindMetric(string id) => Array.Find(_metrics, m => m.Id == id);

    /// <summary>
    /// Names match case-insensitively and the first match wins. A null or non-object element gives
    /// null, so a chain of Property calls through missing parts simply yields null.
    /// </summary>
    private static JsonElement? Property(JsonElement? element, string name)
    {
        if (element?.ValueKind is not JsonValueKind.Object)
            return null;

        foreach (var property in element.Value.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value;

        return null;
    }

    private static IEnumerable<JsonElement> Items(JsonElement? element)
        => element?.ValueKind is JsonValueKind.Array ? element.Value.EnumerateArray() : [];

    /// <summary>
    /// A missing or JSON-null value counts as a list, to be read as empty by Items.
    /// </summary>
    private static bool IsList(JsonElement? element)
        => element?.ValueKind is null or JsonValueKind.Array or JsonValueKind.Null;

    private static bool IsObject(JsonElement? element)
        => element?.ValueKind is null or JsonValueKind.Object or JsonValueKind.Null;

    /// <summary>
    /// Only JSON strings are read; a number is not turned into text.
    /// </summary>
    private static string? String(JsonElement? element) => element?.ValueKind is JsonValueKind.String ? element.Value.GetString() : null;

    /// <summary>
    /// Only finite doubles pass, so a huge literal that overflows to infinity reads as absent.
    /// </summary>
    private static double? Number(JsonElement? element)
        => element?.ValueKind is JsonValueKind.Number && element.Value.TryGetDouble(out var value) && double.IsFinite(value) ? value : null;

    /// <summary>
    /// A telemetry type, aggregation or predicate, given either as its name or as its number.
    /// </summary>
    private static string? EnumName<TEnum>(JsonElement? element) where TEnum : struct, Enum
    {
        // A string matches a member case-insensitively and returns its canonical spelling, so
        // "request" becomes "Request"; an unknown string comes back unchanged for the error
        // message.
        if (String(element) is { } name)
        {
            foreach (var value in Enum.GetValues<TEnum>())
                if (string.Equals(value.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    return value.ToString();

            return name;
        }

        // A number maps to the member with that value, for example 6 to Trace in TelemetryType; a
        // non-integer number or any other kind gives null.
        if (element?.ValueKind is JsonValueKind.Number && element.Value.TryGetInt32(out var number))
            foreach (var value in Enum.GetValues<TEnum>())
                if (Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) == number)
                    return value.ToString();

        return null;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and null gives null, so callers pass names normalized
    /// by EnumName.
    /// </summary>
    internal static TEnum? Named<TEnum>(string? name) where TEnum : struct, Enum
    {
        foreach (var value in Enum.GetValues<TEnum>())
            if (value.ToString() == name)
                return value;

        return null;
    }

    /// <summary>
    /// The telemetry types Application Insights names in a collection configuration; metrics and performance counters are not supported.
    /// </summary>
    private enum TelemetryType
    {
        /// <summary>
        /// These members have the implicit values 0 (Request) through 6 (Trace), which EnumName
        /// uses for numeric input, so reordering them changes what a numeric type means.
        /// </summary>
        Request,
        Dependency,
        Exception,
        Event,
        Metric,
        PerformanceCounter,
        Trace
    }

    /// <summary>
    /// With implicit values Avg is 0 through Max 3; Take treats Avg as its fallback case.
    /// </summary>
    private enum Aggregation { Avg, Sum, Min, Max }

    /// <summary>
    /// The token-bucket quota of a document stream; synchronized, because it may be taken from several threads.
    /// </summary>
    private sealed class Quota(double initial, double max, double accrualRatePerSecond, TimeProvider time)
    {
        private readonly object _lock = new();
        private double _available = initial;
        /// <summary>
        /// The timestamp is taken at construction, so accrual starts when the stream is built.
        /// </summary>
        private long _last = time.GetTimestamp();

        public bool TryTake()
        {
            lock (_lock)
            {
                var now = time.GetTimestamp();
                // The refill is elapsed seconds times the rate, capped at max. With 0.2 available,
                // 2 s elapsed at 0.5 per second gives 1.2, and a take leaves 0.2.
                _available = Math.Min(max, _available + time.GetElapsedTime(_last, now).TotalSeconds * accrualRatePerSecond);
                _last = now;
                // A whole token is needed; a fraction is kept for later and nothing is taken.
                if (_available < 1) return false;
                _available--;
                return true;
            }
        }
    }

    internal sealed class DocumentStream
    {
        private readonly (BelemetryAzureMonitorLiveTelemetryType Type, BelemetryAzureMonitorLiveFilter[] Filters)[] _groups;
        private readonly Quota[] _quotas;

        public DocumentStream(string id, string definition, (BelemetryAzureMonitorLiveTelemetryType Type, BelemetryAzureMonitorLiveFilter[] Filters)[] groups,
            double initialQuota, double maxQuota, double accrualRate, TimeProvider time)
        {
            Id = id;
            Definition = definition;
            _groups = groups;
            // Each telemetry type gets its own bucket, indexed by (int)type, so requests that use
            // up their quota do not stop traces on the same stream.
            _quotas = new Quota[Enum.GetValues<BelemetryAzureMonitorLiveTelemetryType>().Length];
            for (var i = 0; i < _quotas.Length; i++)
                _quotas[i] = new Quota(initialQuota, maxQuota, accrualRate, time);

            foreach (var (type, _) in groups)
                Types |= 1 << (int)type;
        }

        public string Id { get; }

        public string Definition { get; }

        public int Types { get; }

        /// <summary>
        /// The first group of the item's type whose filters all hold decides. Groups of the same
        /// type share one bucket, so an empty bucket refuses the item whatever group matched.
        /// </summary>
        public bool TryTake(BelemetryAzureMonitorLiveItem item)
        {
            foreach (var (type, filters) in _groups)
                if (type == item.Type && BelemetryAzureMonitorLiveFilter.MatchesAll(filters, item))
                    return _quotas[(int)type].TryTake();

            return false;
        }
    }

    /// <summary>
    /// A metric derived from the telemetry items of its telemetry type: a projection of an item and an aggregation of the projections.
    /// </summary>
    private sealed class DerivedMetric(string id, string definition, BelemetryAzureMonitorLiveTelemetryType type, BelemetryAzureMonitorLiveFilter[][] groups,
        string? projection, Aggregation aggregation)
    {
        // Synchronized, because a Take resets the aggregation while items may still be added.
        private readonly object _lock = new();
        private double _sum;
        private double _min;
        private double _max;
        /// <summary>
        /// A double, because it sums item-count weights; zero means no value since the last reset.
        /// </summary>
        private double _items;

        public string Definition { get; } = definition;

        public string Id { get; } = id;

        public BelemetryAzureMonitorLiveTelemetryType Type { get; } = type;

        public bool Matches(BelemetryAzureMonitorLiveItem item)
        {
            if (item.Type != type) return false;
            // With no filter groups, every item of the type matches.
            if (groups.Length is 0) return true;

            foreach (var filters in groups)
                if (BelemetryAzureMonitorLiveFilter.MatchesAll(filters, item))
                    return true;

            return false;
        }

        public bool TryProject(BelemetryAzureMonitorLiveItem item, out double value, out string error)
        {
            error = string.Empty;
            // One is the Count() value, so Sum counts the weighted items.
            value = 1;

            if (projection is "Count()") return true;

            if (projection is "Duration")
            {
                value = item.Duration.TotalMilliseconds;
                return true;
            }

            // The name is what follows the first dot, so "CustomDimensions.size" reads the
            // dimension "size"; Parse has ensured the projection is non-null and has this form.
            var name = projection![(projection.IndexOf('.') + 1)..];
            if (item.TryGetDimension(name, out var text) is false)
            {
                error = $"Could not calculate the projection because the custom dimension '{name}' was not found in the telemetry item.";
                return false;
            }

            // Invariant culture with NumberStyles.Float accepts "1e3" as 1000 but rejects "1,5"
            // and thousands separators.
            if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                out value) is false || double.IsFinite(value) is false)
            {
                error = $"Could not calculate the projection because the custom dimension value '{text}' for the dimension '{name}' is not a valid number.";
                return false;
            }

            return true;
        }

        public void Add(double value, double items)
        {
            lock (_lock)
            {
                // While _items is zero, the first value since a reset seeds min and max rather
                // than being compared with the zeros left by Take.
                _min = _items is 0 ? value : Math.Min(_min, value);
                _max = _items is 0 ? value : Math.Max(_max, value);
                _sum += value * items;
                _items += items;
            }
        }

        /// <summary>
        /// Takes the aggregation since the last point sent and resets it.
        /// </summary>
        public (double Value, double Items) Take()
        {
            lock (_lock)
            {
                var items = _items;
                // Avg is the weighted mean sum/items, and an interval with no items gives 0
                // whatever the aggregation. Min over values 3 and 7 gives 3.
                var value = items is 0 ? 0 : aggregation switch
                {
                    Aggregation.Sum => _sum,
                    Aggregation.Min => _min,
                    Aggregation.Max => _max,
                    _ => _sum / items
                };

                // Reading and resetting under one lock puts a concurrent Add entirely in one
                // interval or the next.
                _sum = _min = _max = _items = 0;
                return (value, items);
            }
        }
    }

    /// <summary>
    /// A configuration signal: what failed, why, and the id of the document stream or metric it is about.
    /// </summary>
    private readonly record struct Error(string Type, string Message, string Key, string Id);
}
