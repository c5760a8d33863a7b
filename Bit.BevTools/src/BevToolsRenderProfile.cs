using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bit.BevTools;

/// <summary>
/// The render work of a session by component type: instances, renders, render time, the slowest render, the
/// 95th percentile of the retained samples and the allocated bytes. It is built from a live session, written
/// into a session export, and read back from one.
/// </summary>
internal sealed class BevToolsRenderProfile
{
    /// <summary>
    /// Matches the <c>, Assembly, Version=…, Culture=…, PublicKeyToken=…</c> part of an assembly-qualified
    /// type name, also inside a generic's argument list.
    /// </summary>
    private static readonly Regex AssemblyQualification = new(@",(?>\s*[^,\[\]]+),\s*Version=[^,\]]*,\s*Culture=[^,\]]*,\s*PublicKeyToken=[^,\]]*", RegexOptions.CultureInvariant);

    /// <summary>Bounds the nesting of a parsed export, so a deeply nested file fails with a
    /// <see cref="JsonException"/> instead of exhausting the stack.</summary>
    private static readonly JsonDocumentOptions DocumentOptions = new() { MaxDepth = 256 };

    public bool SinceBaseline { get; init; }

    public DateTimeOffset? BaselineAt { get; init; }

    public DateTimeOffset? RecordedAt { get; init; }

    public bool Truncated { get; init; }

    public string? Runtime { get; init; }

    public string? RenderMode { get; init; }

    public bool FromComponents { get; init; }

    public required IReadOnlyList<BevToolsProfileTypeTotals> Types { get; init; }

    /// <summary>
    /// The type name with every <c>, AssemblyName, Version=…, Culture=…, PublicKeyToken=…</c> removed, so the
    /// totals of one type are keyed alike however fully its name was qualified.
    /// </summary>
    internal static string TypeKey(string typeName)
        => typeName.Contains("Version=", StringComparison.Ordinal)
            ? AssemblyQualification.Replace(typeName, "")
            : typeName;

    /// <summary>Per type: instances and renders summed over the live instances and the totals of those
    /// already gone, the render time, the slowest render, every retained sample for the tail percentile, and
    /// the allocated bytes.</summary>
    private sealed class Accumulator(string displayName)
    {
        public string DisplayName { get; } = displayName;

        public int Instances { get; set; }

        public int Renders { get; set; }

        public double Ms { get; set; }

        public double Max { get; set; }

        public long Allocated { get; set; }

        public List<double> Samples { get; } = [];
    }

    /// <summary>
    /// The render work by type as of now: every visible, rendered instance with its retained samples plus the
    /// totals of instances already gone; once a baseline is set, only what was recorded since it.
    /// </summary>
    public static BevToolsRenderProfile Of(BevToolsSession session)
    {
        Dictionary<string, Accumulator> types = [];

        //Keyed by TypeKey, so differently qualified names of one type share an accumulator.
        Accumulator accumulator(string type, string displayName)
            => types.TryGetValue(TypeKey(type), out Accumulator? existing) ? existing : types[TypeKey(type)] = new(displayName);

        DateTimeOffset? baseline = session.Components.BaselineAt;
        bool sinceBaseline = baseline is not null;

        foreach (BevToolsComponentRecord record in session.Components.All)
        {
            // The since-baseline counters are used only when the session has a baseline, so live
            // instances and gone totals both use the same window.
            int renders = sinceBaseline ? record.RendersSinceBaseline : record.RenderCount;

            // Instances of the tool itself, hidden ones, and those with no renders in the window
            // are left out, so they add neither instances nor empty rows.
            if (!record.IsBevTools && !record.IsHidden && renders is not 0)
            {
                Accumulator type = accumulator(record.TypeName, record.DisplayName);
                type.Instances++;
                type.Renders += renders;
                type.Ms += sinceBaseline ? record.RenderMsSinceBaseline : record.TotalRenderMs;
                // Max takes the larger value, never a sum, so the slowest render of a type is the
                // slowest of any one instance.
                type.Max = Math.Max(type.Max, sinceBaseline ? record.MaxRenderMsSinceBaseline : record.MaxRenderMs);
                type.Allocated += sinceBaseline ? record.AllocatedBytesSinceBaseline : record.TotalAllocatedBytes;

                //Since the baseline: only the samples recorded after the instance's baseline.
                DateTimeOffset? window = sinceBaseline ? record.BaselineAt : null;
                // A null window keeps every retained sample; with a baseline, a sample recorded
                // exactly at the instance's baseline is still counted.
                type.Samples.AddRange(record.Renders.Where(sample => window is not { } after || sample.At >= after).Select(static sample => sample.DurationMs));
            }
        }

        foreach (BevToolsGoneRenderTotals gone in session.Components.GoneTotals())
        {
            int renders = sinceBaseline ? gone.RendersSinceBaseline : gone.Renders;

            // Gone totals with no renders in the window are skipped, so a type made up only of
            // these gets no row.
            if (renders is not 0)
            {
                Accumulator type = accumulator(gone.TypeName, gone.DisplayName);

                //Instances already gone, counted through their totals.
                type.Instances += sinceBaseline ? gone.InstancesSinceBaseline : gone.Instances;
                type.Renders += renders;
                type.Ms += sinceBaseline ? gone.RenderMsSinceBaseline : gone.RenderMs;
                type.Max = Math.Max(type.Max, sinceBaseline ? gone.MaxRenderMsSinceBaseline : gone.MaxRenderMs);
                type.Allocated += sinceBaseline ? gone.AllocatedBytesSinceBaseline : gone.AllocatedBytes;
            }
        }

        // Rows are sorted by total render time, heaviest first; Write keeps that order.
        return new BevToolsRenderProfile
        {
            SinceBaseline = sinceBaseline,
            BaselineAt = baseline,
            RecordedAt = DateTimeOffset.UtcNow,
            Truncated = session.Components.IsTruncated,
            Runtime = RuntimeInformation.FrameworkDescription,
            RenderMode = session.RenderModeName,
            Types = types
                .Select(type =>
                {
                    // Percentile expects sorted samples; sorting in place is fine because each
                    // accumulator is read once, here.
                    type.Value.Samples.Sort();

                    // With no retained samples there is no 95th percentile, so it stays null
                    // rather than reading as 0 ms.
                    BevToolsProfileTypeTotals row = new(type.Key, type.Value.DisplayName, type.Value.Instances, type.Value.Renders, type.Value.Ms, type.Value.Max,
                        type.Value.Samples.Count is 0 ? null : BevToolsStats.Percentile(type.Value.Samples, 95), type.Value.Samples.Count)
                    {
                        //Bytes only where allocations can be measured.
                        AllocatedBytes = BevToolsAllocations.IsMeasurable ? type.Value.Allocated : null
                    };

                    return row;
                })
                .OrderByDescending(static t => t.RenderMs)
                .ToList()
        };
    }

    /// <summary>Writes the <c>profile</c> section of a session export: one object per type, in the order of
    /// <see cref="Types"/>, the allocation total only when there is one.</summary>
    public void Write(Utf8JsonWriter w)
    {
        w.WriteStartObject("profile");
        w.WriteBoolean("sinceBaseline", SinceBaseline);

        if (BaselineAt is { } baseline)
        {
            w.WriteString("baselineAt", baseline);
        }

        w.WriteBoolean("truncated", Truncated);

        w.WriteStartArray("types");

        foreach (BevToolsProfileTypeTotals type in Types)
        {
            w.WriteStartObject();
            w.WriteString("type", type.Type);
            w.WriteString("displayName", type.DisplayName);
            w.WriteNumber("instances", type.Instances);
            w.WriteNumber("renders", type.Renders);
            // Times are rounded to three decimals when written; Types stays unrounded in memory.
            w.WriteNumber("renderMs", Math.Round(type.RenderMs, 3));
            w.WriteNumber("maxRenderMs", Math.Round(type.MaxRenderMs, 3));

            if (type.P95RenderMs is { } p95)
            {
                w.WriteNumber("p95RenderMs", Math.Round(p95, 3));
            }

            w.WriteNumber("retainedSamples", type.RetainedSamples);

            if (type.AllocatedBytes is { } bytes)
            {
                w.WriteNumber("allocatedBytes", bytes);
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>Reads a session export and returns its render profile, either ready from its <c>profile</c>
    /// section or derived from the exported component catalog when the export has no such section. Throws
    /// <see cref="FormatException"/> on anything that is not one.</summary>
    public static BevToolsRenderProfile Parse(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, DocumentOptions);
            return Read(document);
        }
        catch (JsonException error)
        {
            // Malformed JSON, or nesting past MaxDepth, is surfaced as FormatException, so callers
            // catch one exception type for every bad export.
            throw new FormatException($"Not JSON: {error.Message}", error);
        }
    }

    public static async Task<BevToolsRenderProfile> ParseAsync(Stream utf8Json, CancellationToken cancellationToken = default)
    {
        try
        {
            using JsonDocument document = await JsonDocument.ParseAsync(utf8Json, DocumentOptions, cancellationToken);
            return Read(document);
        }
        catch (JsonException error)
        {
            throw new FormatException($"Not JSON: {error.Message}", error);
        }
    }

    private static BevToolsRenderProfile Read(JsonDocument document)
    {
        JsonElement root = document.RootElement;

        // Anything that is not an object whose format string starts with "bit-bevtools/" is
        // rejected before any section is read.
        if (root.ValueKind is not JsonValueKind.Object || !root.TryGetProperty("format", out JsonElement format) || format.ValueKind is not JsonValueKind.String || format.GetString()?.StartsWith("bit-bevtools/", StringComparison.Ordinal) is not true)
        {
            throw new FormatException("Not a BevTools session export: it has no \"format\": \"bit-bevtools/…\".");
        }

        // A missing or non-object session leaves a default element; String and Line then give
        // null, so runtime and render mode are simply absent.
        JsonElement session = root.TryGetProperty("session", out JsonElement s) && s.ValueKind is JsonValueKind.Object ? s : default;
        DateTimeOffset? recordedAt = Date(root, "exportedAt");
        string? runtime = Line(String(session, "runtime"));
        string? renderMode = Line(String(session, "renderMode"));

        // A present profile section takes priority over the component catalog, even when both are
        // in the export.
        if (root.TryGetProperty("profile", out JsonElement profile) && profile.ValueKind is JsonValueKind.Object)
        {
            return new BevToolsRenderProfile
            {
                SinceBaseline = profile.TryGetProperty("sinceBaseline", out JsonElement since) && since.ValueKind is JsonValueKind.True,
                BaselineAt = Date(profile, "baselineAt"),
                RecordedAt = recordedAt,
                Truncated = profile.TryGetProperty("truncated", out JsonElement truncated) && truncated.ValueKind is JsonValueKind.True,
                Runtime = runtime,
                RenderMode = renderMode,
                Types = Items(profile, "types").Select(static t => new BevToolsProfileTypeTotals(TypeKey(String(t, "type") ?? "?"), Line(String(t, "displayName") ?? String(t, "type")) ?? "?", Int(t, "instances"), Int(t, "renders"), Number(t, "renderMs") ?? 0, Number(t, "maxRenderMs") ?? 0, Number(t, "p95RenderMs"), Int(t, "retainedSamples"))
                {
                    AllocatedBytes = Bytes(t, "allocatedBytes")
                })
                    .ToList()
            };
        }

        //No profile section: roll the totals up from each exported component.
        if (root.TryGetProperty("components", out JsonElement catalog) && catalog.ValueKind is JsonValueKind.Object)
        {
            // A valid baseline date alone decides the since-baseline mode; one that fails to parse
            // counts as no baseline.
            bool since = Date(catalog, "baselineAt") is not null;

            //The rows of one type are grouped (in first-seen order) into one total.
            List<BevToolsProfileTypeTotals> types = Items(catalog, "items").Where(static t => !(t.TryGetProperty("hidden", out JsonElement hidden) && hidden.ValueKind is JsonValueKind.True))
                .Select(t => (
                    Type: TypeKey(String(t, "type") ?? "?"),
                    DisplayName: Line(String(t, "displayName") ?? String(t, "type")) ?? "?",
                    Renders: since && t.TryGetProperty("rendersSinceBaseline", out _) ? Int(t, "rendersSinceBaseline") : Int(t, "renders"),
                    RenderMs: since && t.TryGetProperty("renderMsSinceBaseline", out _) ? Number(t, "renderMsSinceBaseline") ?? 0 : Number(t, "totalRenderMs") ?? 0,
                    MaxRenderMs: Number(t, "maxRenderMs") ?? 0,
                    Bytes: since && t.TryGetProperty("allocatedBytesSinceBaseline", out _) ? Bytes(t, "allocatedBytesSinceBaseline") : Bytes(t, "allocatedBytes")))
                .Where(static t => t.Renders > 0)
                .GroupBy(static t => t.Type)
                .Select(static g => new BevToolsProfileTypeTotals(g.Key, g.First().DisplayName, g.Count(), g.Sum(static t => t.Renders), g.Sum(static t => t.RenderMs), g.Max(static t => t.MaxRenderMs), null, 0)
                {
                    AllocatedBytes = g.All(static t => t.Bytes is not null) ? g.Aggregate(0L, static (sum, t) => sum > long.MaxValue - t.Bytes!.Value ? long.MaxValue : sum + t.Bytes.Value) : null
                })
                .ToList();

            return new BevToolsRenderProfile
            {
                SinceBaseline = since,
                BaselineAt = Date(catalog, "baselineAt"),
                RecordedAt = recordedAt,
                Truncated = catalog.TryGetProperty("truncated", out JsonElement truncated) && truncated.ValueKind is JsonValueKind.True,
                Runtime = runtime,
                RenderMode = renderMode,
                FromComponents = true,
                Types = types
            };
        }

        // Reached only for a valid format with neither section as an object.
        throw new FormatException("The export has neither a \"profile\" nor a \"components\" section: export with one of them included.");
    }

    private static string? Line(string? text)
        => text?.ReplaceLineEndings(" ") is var cleaned && cleaned is { Length: > 300 } ? cleaned[..300] + "…" : cleaned;

    private static IEnumerable<JsonElement> Items(JsonElement parent, string name)
        => parent.TryGetProperty(name, out JsonElement list) && list.ValueKind is JsonValueKind.Array ? list.EnumerateArray().Where(static e => e.ValueKind is JsonValueKind.Object) : [];

    private static string? String(JsonElement parent, string name)
        => parent.ValueKind is not JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement value) || value.ValueKind is not JsonValueKind.String ? null : value.GetString();

    private static double? Number(JsonElement parent, string name)
        => parent.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.Number ? value.GetDouble() : null;

    private static long? Bytes(JsonElement parent, string name)
        => parent.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.Number && value.TryGetInt64(out long bytes) && bytes >= 0 ? bytes : null;

    private static int Int(JsonElement parent, string name)
        => parent.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.Number && value.TryGetInt32(out int n) ? n : 0;

    private static DateTimeOffset? Date(JsonElement parent, string name)
        => parent.ValueKind is JsonValueKind.Object && parent.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.String && value.TryGetDateTimeOffset(out DateTimeOffset date) ? date : null;
}
