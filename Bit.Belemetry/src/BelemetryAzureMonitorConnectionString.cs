namespace Bit.Belemetry;

/// <summary>
/// Parsed Application Insights connection string.
/// The endpoint defaults are resolved here so the rest of the library does not
/// reconstruct and re-validate connection-string assumptions at every call site.
/// </summary>
internal sealed record BelemetryAzureMonitorConnectionString(
    string InstrumentationKey,
    Uri IngestionEndpoint,
    Uri LiveEndpoint)
{
    /// <summary>
    /// Parses semicolon-separated key/value pairs, requires a GUID <c>InstrumentationKey</c>,
    /// and resolves endpoints from explicit values, from <c>EndpointSuffix</c> with an
    /// optional <c>Location</c> prefix, or from the public defaults.
    /// </summary>
    public static BelemetryAzureMonitorConnectionString Parse(string connectionString)
    {
        // Throws ArgumentNullException or ArgumentException for null, empty or whitespace input,
        // before any parsing.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var segment in connectionString.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = segment.IndexOf('=');
            // A segment with no '=' or with an empty key is skipped. When a key repeats, the last
            // value wins, and keys are case-insensitive.
            if (separator > 0)
            {
                pairs[segment[..separator].Trim()] = segment[(separator + 1)..].Trim();
            }
        }

        // This is the only required value. Any GUID format that Guid.TryParse accepts passes, and
        // the key is stored as written.
        if (!pairs.TryGetValue("InstrumentationKey", out var instrumentationKey) ||
            !Guid.TryParse(instrumentationKey, out _))
        {
            throw new FormatException("The Application Insights connection string has no valid InstrumentationKey.");
        }

        // A value that is not an absolute URI is treated as absent, so the suffix or the defaults
        // take over instead of failing.
        var ingestion = pairs.TryGetValue("IngestionEndpoint", out var rawIngestion) &&
            Uri.TryCreate(rawIngestion, UriKind.Absolute, out var parsedIngestion)
            ? parsedIngestion
            : null;
        var live = pairs.TryGetValue("LiveEndpoint", out var rawLive) &&
            Uri.TryCreate(rawLive, UriKind.Absolute, out var parsedLive)
            ? parsedLive
            : null;

        if (pairs.TryGetValue("EndpointSuffix", out var suffix) &&
            !string.IsNullOrWhiteSpace(suffix))
        {
            var location = pairs.TryGetValue("Location", out var configured) && !string.IsNullOrWhiteSpace(configured)
                ? configured + "."
                : string.Empty;
            ingestion ??= new Uri($"https://{location}dc.{suffix.Trim('.')}/");
            live ??= new Uri($"https://{location}live.{suffix.Trim('.')}/");
        }

        return new BelemetryAzureMonitorConnectionString(
            instrumentationKey!,
            ingestion ?? new Uri("https://dc.services.visualstudio.com/"),
            live ?? new Uri("https://rt.services.visualstudio.com/"));
    }

    public string TrackUrl => Combine(IngestionEndpoint, "v2.1/track");

    /// <summary>
    /// Joins an endpoint root with a v2.1 ingestion path, preserving any
    /// configured path prefix in <paramref name="root" />.
    /// </summary>
    internal static string Combine(Uri root, string path)
    {
        var separator = root.ToString().EndsWith('/') ? "" : "/";
        return root.ToString() + separator + path;
    }
}
