using System.Text.Json.Serialization;

namespace Bit.Belemetry;

/// <summary>
/// Source-generated JSON metadata for what crosses to the browser script and to the request store:
/// camelCase names, nulls left out, enums as numbers.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(BelemetryBrowserConfig))]
[JsonSerializable(typeof(BelemetryHttpRequest))]
[JsonSerializable(typeof(List<BelemetryHttpRequest>))]
[JsonSerializable(typeof(BelemetryJsContext))]
[JsonSerializable(typeof(BelemetryRelayBatch))]
[JsonSerializable(typeof(BelemetryConsentRecord))]
internal sealed partial class BelemetryJsonContext : JsonSerializerContext;
