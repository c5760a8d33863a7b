/*
 * Builds the browser-side telemetry configuration from server settings and turns it into a JSON
 * element. Create copies and normalizes option values into a BelemetryBrowserConfig and fills
 * resource attributes. On non-server hosts it adds exporter URLs to the dependency ignore list.
 * Unless the browser uses the relay transport, it then appends exporter entries for OTLP, Azure
 * Monitor, Sentry and console output. BrowserHeaders merges OTLP headers for those entries, and
 * ToElement serializes the finished object through the source-generated JSON context.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bit.Belemetry;

internal static class BelemetryBrowserConfigFactory
{
    /// <summary>
    /// Returns a new config on each call. includeDiscoveredRoutes picks PageRoutes when true and
    /// ConfiguredPageRoutes when false as the page-view route list.
    /// </summary>
    public static BelemetryBrowserConfig Create(BelemetrySettings settings, bool includeDiscoveredRoutes = true)
    {
        var options = settings.Options;
        var browser = options.Browser;
        // Relay mode sets the Transport string and also decides whether exporter entries are
        // emitted further down.
        var relay = settings.BrowserTransport == BelemetryBrowserTransport.Relay;

        // Features becomes 0 when either the global or the browser switch is off. Routes is null
        // unless both switches are on, PageViews is in the flags and the chosen route list is
        // non-empty. Distinct keeps the first spelling, so interaction events [click, Click]
        // become [click]; error messages are deduplicated case-sensitively and blocked attributes
        // not at all. Timings are clamped: a 100 ms flush interval becomes 250, a 500 ms retry
        // interval becomes 1000 and a zero one becomes 60000, and a diagnostics limit of 5000
        // events becomes 1000.
        var config = new BelemetryBrowserConfig
        {
            Service = new BelemetryBrowserConfig.ServiceConfig
            {
                Name = settings.ServiceName,
                Version = settings.ServiceVersion,
                Namespace = options.ServiceNamespace,
                InstanceId = null,
                Environment = options.Environment,
            },
            SdkVersion = BelemetrySettings.SdkVersion,
            Transport = relay ? "relay" : "direct",
            Features = options.Enabled && browser.Enabled ? (int)options.Features : 0,
            Consent = new BelemetryBrowserConfig.ConsentConfig
            {
                Default = (int)options.Consent.Default,
                Persist = options.Consent.Persist,
                HonorGlobalPrivacyControl = options.Consent.HonorGlobalPrivacyControl,
                PendingLimit = options.Consent.PendingLimit
            },
            PageViews = new BelemetryBrowserConfig.PageViewsConfig
            {
                TrackHashChanges = browser.TrackHashChanges,
                TrackVisitTime = browser.TrackPageVisitTime,
                Routes = options.Enabled && browser.Enabled && (options.Features & BelemetryFeatures.PageViews) != 0 &&
                         (includeDiscoveredRoutes ? settings.PageRoutes : settings.ConfiguredPageRoutes) is { Count: > 0 } routes
                    ? routes
                    : null
            },
            Interactions = new BelemetryBrowserConfig.InteractionsConfig
            {
                Events = browser.InteractionEvents.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                CaptureText = browser.CaptureInteractionText,
                MaxTextLength = browser.MaxInteractionTextLength,
                RageClicks = browser.TrackRageClicks
            },
            Performance = new BelemetryBrowserConfig.PerformanceConfig
            {
                WebVitals = browser.WebVitals,
                DocumentLoad = browser.DocumentLoad,
                Resources = browser.ResourceTiming,
                LongTasks = browser.LongTasks
            },
            Dependencies = new BelemetryBrowserConfig.DependenciesConfig
            {
                Fetch = browser.Fetch,
                Xhr = browser.Xhr,
                PropagateTraceContextTo = browser.PropagateTraceContextTo.ToList(),
                IgnoreUrls = browser.IgnoreUrls.Select(BelemetryUserInfo.RemoveFromText).ToList(),
            },
            Errors = new BelemetryBrowserConfig.ErrorsConfig
            {
                IgnoreMessages = browser.IgnoreErrorMessages.Distinct(StringComparer.Ordinal).ToList(),
                DuplicateWindowMs = (int)Math.Clamp(options.Errors.DuplicateWindow.TotalMilliseconds, 0, int.MaxValue),
                MaxPerMinute = Math.Max(0, options.Errors.MaxPerMinute)
            },
            Logs = new BelemetryBrowserConfig.LogsConfig
            {
                CaptureConsole = browser.CaptureConsole,
                ConsoleLevels = browser.ConsoleLevels.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            },
            Privacy = new BelemetryBrowserConfig.PrivacyConfig
            {
                RedactQueryParameters = options.Privacy.RedactQueryParameters
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StripQueryString = options.Privacy.StripQueryString,
                StripFragment = options.Privacy.StripFragment,
                ScrubPatterns = options.Privacy.ScrubPatterns,
                CollectUserAgent = options.Privacy.CollectUserAgent,
                BlockedAttributes = options.Privacy.BlockedAttributes.ToList(),
                RedactedAttributes = options.Privacy.RedactedAttributes.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            },
            Session = new BelemetryBrowserConfig.SessionConfig
            {
                InactivityTimeoutMinutes = browser.SessionInactivityTimeout.TotalMinutes,
                MaxDurationMinutes = browser.SessionMaxDuration.TotalMinutes
            },
            Sampling = new BelemetryBrowserConfig.SamplingConfig
            {
                SessionRatio = browser.SessionSampleRatio
            },
            Batch = new BelemetryBrowserConfig.BatchConfig
            {
                MaxQueueSize = browser.MaxQueueSize,
                MaxBatchSize = browser.MaxBatchSize,
                FlushIntervalMs = (int)Math.Max(250, browser.FlushInterval.TotalMilliseconds)
            },
            Persistence = new BelemetryBrowserConfig.PersistenceConfig
            {
                Enabled = options.Persistence.Enabled,
                MaxBytes = options.Persistence.BrowserMaxBytes,
                MaxAgeHours = options.Persistence.MaxAge.TotalHours,
                RetryIntervalMs = options.Persistence.RetryInterval > TimeSpan.Zero
                    ? (int)Math.Min(int.MaxValue, Math.Max(1000, options.Persistence.RetryInterval.TotalMilliseconds))
                    : 60_000
            },
            MaxValueLength = Math.Max(0, options.MaxValueLength),
            Debug = browser.Debug,
            Diagnostics = options.Diagnostics.Enabled
                ? new BelemetryBrowserConfig.DiagnosticsConfig
                {
                    MaxEvents = Math.Clamp(options.Diagnostics.BrowserMaxEvents, 1, 1000),
                    Categories = (int)options.Diagnostics.Categories,
                    IncludeSuccessfulActivity = options.Diagnostics.IncludeSuccessfulActivity,
                    IncludeLogMessages = options.Diagnostics.IncludeLogMessages,
                    AllowedQueryParameters = options.Diagnostics.AllowedQueryParameters.ToList(),
                    Persist = options.Diagnostics.PersistBrowserTimeline,
                    TriggerBrowserErrors = (options.Diagnostics.AutoCaptureTriggers & (BelemetryDiagnosticTriggers.BrowserErrors | BelemetryDiagnosticTriggers.AllExceptions)) != 0,
                }
                : null
        };

        // service.namespace is written first, so a ResourceAttributes entry with the same key
        // replaces it.
        if (options.ServiceNamespace is not null)
        {
            config.Resource["service.namespace"] = options.ServiceNamespace;
        }

        foreach (var (key, value) in options.ResourceAttributes)
        {
            // Attributes whose value normalizes to null are left out instead of being stored as
            // null.
            var normalized = BelemetryAttributes.Normalize(value);
            if (normalized is not null)
            {
                config.Resource[key] = normalized;
            }
        }

        // Only non-server hosts get exporter URLs appended to IgnoreUrls, which already holds the
        // configured patterns with user info removed.
        if (!settings.IsServer)
        {
            AddExporterUrlsToIgnore(settings, config.Dependencies.IgnoreUrls);
        }

        // Returning here leaves Exporters empty for the relay transport.
        if (relay)
        {
            // Never serialize secret headers, bearer tokens, Sentry keys or provider connection
            // strings into the browser bundle.
            return config;
        }

        // Only OTLP exporters marked for the browser and carrying traces or logs qualify, so a
        // metrics-only exporter is skipped.
        foreach (var otlp in settings.OtlpExporters.Where(o => o.IncludeInBrowser && (o.Signals & (BelemetrySignals.Traces | BelemetrySignals.Logs)) != 0))
        {
            // Native OTLP/gRPC cannot be exported from browsers. gRPC policies therefore remain
            // server-only unless an HTTP/Protobuf browser endpoint is explicitly supplied.
            if (otlp.Protocol == BelemetryOtlpProtocol.Grpc && otlp.BrowserEndpoint is null)
            {
                continue;
            }

            // A browser endpoint replaces the shared endpoint, and in that case TracesEndpoint and
            // LogsEndpoint stay null. Otherwise each per-signal endpoint is filled only for a
            // selected signal. A gRPC exporter that reaches this point always has a browser
            // endpoint, and it is labelled http/protobuf.
            var shared = otlp.BrowserEndpoint ?? otlp.Endpoint;
            config.Exporters.Add(new BelemetryBrowserConfig.ExporterConfig
            {
                Type = "otlp",
                Endpoint = BelemetryUserInfo.Remove(shared)?.ToString(),
                TracesEndpoint = otlp.BrowserEndpoint is null && otlp.Signals.HasFlag(BelemetrySignals.Traces)
                    ? BelemetryUserInfo.Remove(otlp.TracesEndpoint)?.ToString()
                    : null,
                LogsEndpoint = otlp.BrowserEndpoint is null && otlp.Signals.HasFlag(BelemetrySignals.Logs)
                    ? BelemetryUserInfo.Remove(otlp.LogsEndpoint)?.ToString()
                    : null,
                Protocol = otlp.Protocol == BelemetryOtlpProtocol.HttpJson ? "http/json" : "http/protobuf",
                Headers = BrowserHeaders(settings, otlp),
                Compression = otlp.Compression == BelemetryCompression.Gzip ? "gzip" : "none",
                Signals = (int)otlp.Signals & 3 // Traces and Logs only.
            });
        }

        // Azure Monitor exporters that use an access token provider are left out, so only
        // connection-string entries are emitted. Signals are masked to traces and logs as for
        // OTLP.
        foreach (var azureMonitor in settings.AzureMonitorExporters.Where(a => a.IncludeInBrowser && a.AccessTokenProvider is null && (a.Signals & (BelemetrySignals.Traces | BelemetrySignals.Logs)) != 0))
        {
            config.Exporters.Add(new BelemetryBrowserConfig.ExporterConfig
            {
                Type = "azureMonitor",
                ConnectionString = azureMonitor.ConnectionString,
                MaskIp = azureMonitor.MaskIp,
                Compression = azureMonitor.Compression == BelemetryCompression.Gzip ? "gzip" : "none",
                Signals = (int)azureMonitor.Signals & 3,
            });
        }

        // Sentry entries carry only the public DSN. A blank or whitespace release becomes null,
        // and any other release is trimmed.
        foreach (var (sentryOptions, sentryDsn) in settings.SentryExporters.Where(s => s.Options.IncludeInBrowser))
        {
            config.Exporters.Add(new BelemetryBrowserConfig.ExporterConfig
            {
                Type = "sentry",
                Dsn = sentryDsn.PublicDsn,
                Release = string.IsNullOrWhiteSpace(sentryOptions.Release) ? null : sentryOptions.Release.Trim(),
                MinimumSeverity = (int)BelemetryLogger.ToMinimumSeverity(sentryOptions.MinimumEventLevel),
                MaskIp = sentryOptions.MaskIp,
                Compression = sentryOptions.Compression == BelemetryCompression.Gzip ? "gzip" : "none",
            });
        }

        // The console exporter adds a bare entry with only its type set.
        if (options.ConsoleExporter is { IncludeInBrowser: true })
        {
            config.Exporters.Add(new BelemetryBrowserConfig.ExporterConfig { Type = "console" });
        }

        return config;
    }

    /// <summary>
    /// Merges headers into a case-insensitive map: OTLP Headers on non-server hosts only, then
    /// BrowserHeaders, which win on a clash. So Authorization from Headers and authorization from
    /// BrowserHeaders leave the browser value, and an empty result comes back as null rather than
    /// an empty map.
    /// </summary>
    internal static Dictionary<string, string>? BrowserHeaders(BelemetrySettings settings, BelemetryOtlpExporterOptions otlp)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!settings.IsServer)
        {
            foreach (var (name, value) in otlp.Headers)
            {
                headers[name] = value;
            }
        }

        foreach (var (name, value) in otlp.BrowserHeaders)
        {
            headers[name] = value;
        }

        return headers.Count > 0 ? headers : null;
    }

    /// <summary>
    /// Appends the endpoints of every configured exporter to the dependency ignore list, including
    /// exporters not sent to the browser, so fetch and XHR tracking can skip them.
    /// </summary>
    private static void AddExporterUrlsToIgnore(BelemetrySettings settings, List<string> ignoreUrls)
    {
        // Skips null or empty URLs and adds each escaped URL once, comparing the escaped text
        // exactly.
        void Add(string? url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // Regex.Escape makes characters such as '.' and '?' literal when the entry is used as
            // a regular expression.
            var escaped = Regex.Escape(url);
            if (!ignoreUrls.Contains(escaped))
            {
                ignoreUrls.Add(escaped);
            }
        }

        foreach (var otlp in settings.OtlpExporters)
        {
            // User info is stripped from the root and from each per-signal endpoint before Resolve
            // derives the signal URLs, so credentials do not enter the list.
            var root = BelemetryUserInfo.Remove(otlp.Endpoint);
            Add(BelemetryOtlpExporter.Resolve(BelemetryUserInfo.Remove(otlp.TracesEndpoint), root, otlp.Protocol, BelemetrySignals.Traces));
            Add(BelemetryOtlpExporter.Resolve(BelemetryUserInfo.Remove(otlp.LogsEndpoint), root, otlp.Protocol, BelemetrySignals.Logs));
            Add(BelemetryOtlpExporter.Resolve(BelemetryUserInfo.Remove(otlp.MetricsEndpoint), root, otlp.Protocol, BelemetrySignals.Metrics));
            // The browser endpoint is added as given, without signal resolution.
            Add(BelemetryUserInfo.Remove(otlp.BrowserEndpoint)?.ToString());
        }

        foreach (var azureMonitor in settings.AzureMonitorExporters)
        {
            try
            {
                // A connection string that fails parsing with FormatException or ArgumentException
                // adds no URLs, and config creation still succeeds.
                var connectionString = BelemetryAzureMonitorConnectionString.Parse(azureMonitor.ConnectionString);
                Add(connectionString.IngestionEndpoint.ToString());
                Add(connectionString.LiveEndpoint.ToString());
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
            }
        }

        // Each Sentry exporter contributes its envelope endpoint.
        foreach (var sentry in settings.SentryExporters)
        {
            Add(sentry.Dsn.EnvelopeEndpoint);
        }
    }

    /// <summary>
    /// Serializes through the source-generated BelemetryJsonContext metadata for
    /// BelemetryBrowserConfig.
    /// </summary>
    public static JsonElement ToElement(BelemetryBrowserConfig config)
        => JsonSerializer.SerializeToElement(config, BelemetryJsonContext.Default.BelemetryBrowserConfig);
}
