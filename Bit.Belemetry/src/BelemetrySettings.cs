/*
 * Works out, once at construction, the effective telemetry configuration: host kind, service
 * identity, resource attributes, exporters and the trace sources and meters to listen to. Options
 * take precedence, and OTEL_* and related environment variables fill the gaps when allowed outside
 * the browser. The constructor's order matters: Host and IsBrowser feed everything after them, and
 * the three identity properties must be set before BuildResource copies them. The passed options
 * and their exporter objects are written to in place. Problems become StartupWarnings rather than
 * exceptions. Page routes are resolved lazily on first read, and an empty or incomplete discovery
 * is flagged for a single warning.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Bit.Belemetry;

/// <summary>Non-public belemetry bootstrapping settings.</summary>
internal sealed class BelemetrySettings
{
    /// <summary>
    /// Cache for PageRoutes; it stays null until the first read resolves it.
    /// </summary>
    IReadOnlyList<string>? _pageRoutes;
    IReadOnlyList<string>? _configuredPageRoutes;
    /// <summary>
    /// Written by the route resolvers and read by TakeNoPageRoutesWarning, which may run on another
    /// thread.
    /// </summary>
    volatile bool _noPageRoutesFound;
    volatile bool _pageRoutesIncomplete;
    /// <summary>
    /// Flips from 0 to 1 through Interlocked.Exchange, so the page-route warning is handed out at
    /// most once.
    /// </summary>
    int _noPageRoutesReported;

    public BelemetrySettings(IOptions<BelemetryOptions> options, BelemetryHostDetection detection)
        : this(options.Value, detection)
    {
    }

    /// <summary>
    /// isBrowser defaults to the running platform, so the DI constructor resolves a browser host in
    /// WebAssembly; otherwise Auto picks Server or Hybrid from the host detection.
    /// </summary>
    public BelemetrySettings(BelemetryOptions options, BelemetryHostDetection detection, bool? isBrowser = null)
    {
        Options = options;
        // A non-null argument wins over the platform check, so a caller can force either answer.
        IsBrowser = isBrowser ?? OperatingSystem.IsBrowser();
        // An explicit Host is kept as given, even in a browser. Auto resolves to WebAssembly in a
        // browser, Server when a web host was detected, and Hybrid otherwise.
        Host = options.Host != BelemetryHostKind.Auto ? options.Host
            : IsBrowser ? BelemetryHostKind.WebAssembly
            : detection.HasWebHost ? BelemetryHostKind.Server
            : BelemetryHostKind.Hybrid;

        // Environment variables are never read in the browser, even when UseEnvironmentVariables
        // is set.
        var useEnv = options.UseEnvironmentVariables && !IsBrowser;

        if (useEnv &&
            string.Equals(GetEnv("OTEL_SDK_DISABLED"), "true", StringComparison.OrdinalIgnoreCase))
        {
            // Only "true", in any letter case, disables. Because this writes to the options
            // object, CollectDotnet and ConfiguredFeatures below see Enabled as false.
            options.Enabled = false;
        }

        // The fallback order is the option, then OTEL_SERVICE_NAME, then the entry assembly's
        // name, then a fixed literal.
        ServiceName = options.ServiceName ?? (useEnv ? GetEnv("OTEL_SERVICE_NAME") : null)
            ?? Assembly.GetEntryAssembly()?.GetName().Name ?? "unknown_service";

        // OTEL_RESOURCE_ATTRIBUTES is read once, for the instance id and for the resource.
        var environmentResource = useEnv
            ? ParseResourceAttributes(GetEnv("OTEL_RESOURCE_ATTRIBUTES"))
            : null;

        ServiceVersion = options.ServiceVersion ?? GetEntryVersion();
        // The order is the option, then service.instance.id from OTEL_RESOURCE_ATTRIBUTES. A
        // Server then uses the platform id (only when environment variables are allowed) or else
        // the machine name. Other hosts get a fresh GUID each time these settings are built.
        ServiceInstanceId = options.ServiceInstanceId
            ?? environmentResource?.GetString("service.instance.id")
            ?? (Host == BelemetryHostKind.Server
                ? (useEnv ? BelemetryResourceDetector.GetPlatformInstanceId() : null) ?? Environment.MachineName
                : null)
            ?? Guid.NewGuid().ToString();
        // This must come after the identity properties, because BuildResource copies ServiceName,
        // ServiceVersion and ServiceInstanceId and also reads Host and IsBrowser.
        Resource = BuildResource(options, useEnv, environmentResource);

        // A Server collects .NET telemetry only when opted in through
        // Server.CollectDotnetTelemetry; other hosts collect it whenever telemetry is enabled.
        CollectDotnet = options.Enabled && (Host != BelemetryHostKind.Server || options.Server.CollectDotnetTelemetry);
        // Auto becomes Relay for Hybrid and Direct for Server and WebAssembly.
        BrowserTransport = options.Browser.Transport != BelemetryBrowserTransport.Auto
            ? options.Browser.Transport
            : Host == BelemetryHostKind.Hybrid ? BelemetryBrowserTransport.Relay : BelemetryBrowserTransport.Direct;

        // Each resolver may append to StartupWarnings, which its property initializer has already
        // created before this body runs.
        OtlpExporters = ResolveOtlp(options, useEnv);
        AzureMonitorExporters = ResolveAzure(options, useEnv);
        SentryExporters = ResolveSentry(options, useEnv);
        // This is derived from the Sentry exporters that survived DSN parsing, not from every
        // configured one.
        SentryMinimumSeverity = LeastSevere(SentryExporters);

        // This block only checks what a server-rendered page would hand to a browser exporting
        // directly; it adds warnings and changes no exporter.
        if (Host == BelemetryHostKind.Server && options.Browser.Enabled && BrowserTransport == BelemetryBrowserTransport.Direct)
        {
            for (var i = 0; i < OtlpExporters.Count; i++)
            {
                var exporter = OtlpExporters[i];
                // Skips exporters the browser will not use: those excluded by IncludeInBrowser,
                // and gRPC ones without a BrowserEndpoint, which ResolveOtlp drops in WebAssembly.
                if (!exporter.IncludeInBrowser || (exporter.Protocol == BelemetryOtlpProtocol.Grpc && exporter.BrowserEndpoint is null))
                {
                    continue;
                }
                // An exporter that carries neither traces nor logs is not checked.
                if ((exporter.Signals & (BelemetrySignals.Traces | BelemetrySignals.Logs)) == 0)
                {
                    continue;
                }

                var pageEndpoint = BelemetryUserInfo.Remove(exporter.BrowserEndpoint ?? exporter.Endpoint);
                // Warns only when Headers exist and no BrowserHeaders are given to replace them.
                if (exporter.Headers.Count > 0 && exporter.BrowserHeaders.Count == 0)
                {
                    StartupWarnings.Add($"The OTLP exporter #{i} to {pageEndpoint} has Headers, which a server does not hand to the browser script " +
                        "(the page would publish them to every visitor), so the browser exports to it without them. " +
                        "Put a header the page may expose in BrowserHeaders, use the Relay transport, or set IncludeInBrowser = false.");
                }
                // Without a BrowserEndpoint, the browser would use Endpoint plus the per-signal
                // endpoints of the signals it carries, so all of those are checked. With one, only
                // that endpoint is. For example, Signals = Traces with user info only in
                // LogsEndpoint raises no warning.
                if ((exporter.BrowserEndpoint is null &&
                     (BelemetryUserInfo.Has(exporter.Endpoint) ||
                      (exporter.Signals.HasFlag(BelemetrySignals.Traces) && BelemetryUserInfo.Has(exporter.TracesEndpoint)) ||
                      (exporter.Signals.HasFlag(BelemetrySignals.Logs) && BelemetryUserInfo.Has(exporter.LogsEndpoint)))) ||
                    (exporter.BrowserEndpoint is not null && BelemetryUserInfo.Has(exporter.BrowserEndpoint)))
                {
                    StartupWarnings.Add($"The OTLP exporter #{i} to {pageEndpoint} has user info in its endpoint, which a server leaves out " +
                        "of the browser script's configuration (the page would publish it to every visitor), so the browser exports to it without it. " +
                        "User info authenticates no export anyway - neither HttpClient nor the browser sends it: put the credential in Headers (an " +
                        "Authorization header), and use the Relay transport or set IncludeInBrowser = false if the browser's exports need it too.");
                }
            }
        }

        // The collection expressions build new lists, so the framework names added below never
        // reach options.Traces or options.Metrics.
        TraceSources = [.. options.Traces.Sources];
        Meters = [.. options.Metrics.Meters];

        // The server also exports the framework's own spans and metrics.
        if (Host != BelemetryHostKind.Server)
        {
            // Non-server hosts keep only the configured sources and meters.
            return;
        }

        // These are appended even when already configured; a duplicate does not change what
        // Matches returns.
        TraceSources.Add("Microsoft.AspNetCore");
        Meters.AddRange(["Microsoft.AspNetCore.Hosting", "Microsoft.AspNetCore.Server.Kestrel",
                         "Microsoft.AspNetCore.Routing", "Microsoft.AspNetCore.Diagnostics"]);
    }

    public BelemetryOptions Options { get; }
    public bool IsBrowser { get; }
    public BelemetryHostKind Host { get; }
    public bool IsServer => Host == BelemetryHostKind.Server;
    public string ServiceName { get; }
    public string ServiceVersion { get; }
    public string ServiceInstanceId { get; }
    public BelemetryResource Resource { get; }
    public bool CollectDotnet { get; }
    public BelemetryBrowserTransport BrowserTransport { get; }
    public IReadOnlyList<BelemetryOtlpExporterOptions> OtlpExporters { get; }
    public IReadOnlyList<BelemetryAzureMonitorExporterOptions> AzureMonitorExporters { get; }
    public IReadOnlyList<BelemetrySentryExporterSettings> SentryExporters { get; }
    public BelemetrySeverity? SentryMinimumSeverity { get; }
    public List<string> TraceSources { get; }

    /// <summary>
    /// Outside a Server, the Components source needs Diagnostics.Enabled. For example, in
    /// WebAssembly with TraceSources ["*"] and diagnostics off, "Microsoft.AspNetCore.Components"
    /// gives false and "MyApp" gives true.
    /// </summary>
    public bool ExportsTraceSource(string source) =>
        Matches(source, TraceSources) && (IsServer || Options.Diagnostics.Enabled || source != "Microsoft.AspNetCore.Components");

    public List<string> Meters { get; }

    public IReadOnlyList<string> PageRoutes =>
        _pageRoutes ??= ResolvePageRoutes();

    public IReadOnlyList<string> ConfiguredPageRoutes =>
        _configuredPageRoutes ??= ResolveConfiguredPageRoutes();

    /// <summary>
    /// This returns true at most once per instance, and only after a route resolution has set one
    /// of the flags. Calling it before PageRoutes or ConfiguredPageRoutes is read returns false.
    /// </summary>
    public bool TakeNoPageRoutesWarning() =>
        (_noPageRoutesFound || _pageRoutesIncomplete) && Interlocked.Exchange(ref _noPageRoutesReported, 1) == 0;

    public bool PageRoutesIncomplete => _pageRoutesIncomplete;

    /// <summary>
    /// Returns the explicit PageRoutes. When discovery is on and assemblies are listed, it adds the
    /// templates read from those assemblies.
    /// </summary>
    List<string> ResolveConfiguredPageRoutes()
    {
        var browser = Options.Browser;
        var routes = AddPageRoutes([], browser.PageRoutes);
        if (browser.DiscoverPageRoutes && browser.PageRouteAssemblies.Count > 0)
        {
            var templates = BelemetryPageRoutes.Read(browser.PageRouteAssemblies);
            _noPageRoutesFound = templates.Length == 0;
            AddPageRoutes(routes, templates);
        }
        return routes;
    }

    IReadOnlyList<string> ResolvePageRoutes()
    {
        var browser = Options.Browser;
        var configured = ConfiguredPageRoutes;
        // The explicit routes suffice when discovery is off, or when assemblies were listed,
        // because ConfiguredPageRoutes already read those. Only discovery without listed
        // assemblies falls back to the process-wide Discovered set.
        if (!browser.DiscoverPageRoutes || browser.PageRouteAssemblies.Count > 0)
        {
            return configured;
        }
        var discovered = BelemetryPageRoutes.Discovered;
        _noPageRoutesFound = discovered.Count == 0;
        _pageRoutesIncomplete = discovered.Count > 0 && BelemetryPageRoutes.DiscoveryIncomplete;
        // The spread copies the configured list, so the cached ConfiguredPageRoutes list is not
        // extended.
        return AddPageRoutes([.. configured], discovered);
    }

    static List<string> AddPageRoutes(List<string> routes, IEnumerable<string> templates)
    {
        // Duplicates are dropped ignoring case, both against routes already present and against
        // earlier templates, and the first spelling is kept. For example, routes ["/Home"] with
        // templates ["/home ", "  ", "/about"] give ["/Home", "/about"].
        var unlisted = new HashSet<string>(routes, StringComparer.OrdinalIgnoreCase);
        foreach (var template in templates)
        {
            if (!string.IsNullOrWhiteSpace(template) && unlisted.Add(template.Trim()))
            {
                routes.Add(template.Trim());
            }
        }
        return routes;
    }

    /// <summary>
    /// True when any exporter kind is configured, including the console exporter and custom
    /// exporters from Options.Exporters.
    /// </summary>
    public bool HasExporters =>
        OtlpExporters.Count > 0 || AzureMonitorExporters.Count > 0 || SentryExporters.Count > 0 ||
        Options.ConsoleExporter is not null || Options.Exporters.Count > 0;

    /// <summary>
    /// True only when Sentry is the sole export target, with no OTLP, Azure Monitor, console or
    /// custom exporter.
    /// </summary>
    public bool ExportsSentryOnly =>
        SentryExporters.Count > 0 && OtlpExporters.Count == 0 && AzureMonitorExporters.Count == 0 &&
        Options.ConsoleExporter is null && Options.Exporters.Count == 0;

    /// <summary>
    /// Metrics count as supported unless the AppContext switch is explicitly set to false. An unset
    /// switch makes TryGetSwitch return false, which yields true.
    /// </summary>
    public bool MetricsSupported { get; } =
        AppContext.TryGetSwitch("System.Diagnostics.Metrics.Meter.IsSupported", out var supported) == false || supported;

    /// <summary>
    /// With telemetry disabled, including through OTEL_SDK_DISABLED, this reports no features
    /// regardless of Options.Features.
    /// </summary>
    public BelemetryFeatures ConfiguredFeatures =>
        Options.Enabled ? Options.Features : BelemetryFeatures.None;

    /// <summary>
    /// Patterns are tried in order, and all comparisons ignore case. A lone "*" matches everything,
    /// a trailing "*" matches by prefix, and anything else must match exactly. For example,
    /// "Microsoft.*" matches "microsoft.aspnetcore", and an empty list matches nothing. A "*"
    /// anywhere but at the end is compared literally.
    /// </summary>
    public static bool Matches(string name, IReadOnlyList<string> patterns)
    {
        foreach (var pattern in patterns)
        {
            if (pattern == "*")
            {
                return true;
            }
            if (pattern.EndsWith('*'))
            {
                if (name.AsSpan().StartsWith(pattern.AsSpan(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                continue;
            }
            if (string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Parses comma-separated key=value pairs and percent-decodes both sides. Pairs without '=' or
    /// with an empty key are skipped, and a value may itself contain '='. For example, "a=1,
    /// b=x%20y,=z,c" yields a=1 and b="x y".
    /// </summary>
    static BelemetryAttributes? ParseResourceAttributes(string? value)
    {
        if (value is null)
        {
            return null;
        }
        var attributes = new BelemetryAttributes();
        foreach (var pair in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0)
            {
                attributes.Set(Uri.UnescapeDataString(pair.Substring(0, eq).Trim()), Uri.UnescapeDataString(pair.Substring(eq + 1).Trim()));
            }
        }
        return attributes;
    }

    BelemetryResource BuildResource(BelemetryOptions options, bool useEnv, BelemetryAttributes? environmentResource)
    {
        var attributes = new BelemetryAttributes();
        // Environment attributes are written first, so every later Set with the same key comes
        // after them. options.ResourceAttributes is written last of all.
        if (environmentResource is not null)
        {
            foreach (var pair in environmentResource)
            {
                attributes.Set(pair.Key, pair.Value);
            }
        }
        attributes.Set("service.name", ServiceName);
        attributes.Set("service.version", ServiceVersion);
        attributes.Set("service.namespace", options.ServiceNamespace);
        attributes.Set("service.instance.id", ServiceInstanceId);
        attributes.Set("deployment.environment.name", options.Environment);
        attributes.Set("telemetry.sdk.name", "bit-belemetry");
        attributes.Set("telemetry.sdk.language", "dotnet");
        attributes.Set("telemetry.sdk.version", SdkVersion);
        attributes.Set("process.runtime.name", ".NET");
        attributes.Set("process.runtime.version", Environment.Version.ToString());
        attributes.Set("process.runtime.description", RuntimeInformation.FrameworkDescription);
        // The browser gets null. Any platform not matched here, Android included, is reported as
        // linux.
        attributes.Set("os.type", OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsMacOS() || OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst() || OperatingSystem.IsTvOS() ? "darwin"
            : OperatingSystem.IsFreeBSD() ? "freebsd"
            : OperatingSystem.IsBrowser() ? null
            : "linux");
        attributes.Set("os.description", RuntimeInformation.OSDescription);
        attributes.Set("host.arch", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());

        // A Server runs the resource detector, passing the environment flag. Other non-browser
        // hosts get only the process id, and the browser gets neither.
        if (Host == BelemetryHostKind.Server)
        {
            BelemetryResourceDetector.Detect(attributes, useEnv);
        }
        else if (!IsBrowser)
        {
            attributes.Set("process.pid", Environment.ProcessId);
        }

        foreach (var pair in options.ResourceAttributes)
        {
            attributes.Set(pair.Key, pair.Value);
        }
        return new BelemetryResource(attributes);
    }

    List<BelemetryOtlpExporterOptions> ResolveOtlp(BelemetryOptions options, bool useEnv)
    {
        // ToList copies only the list; the exporter objects are the ones in options and are filled
        // in place.
        var exporters = options.OtlpExporters.ToList();
        // One default exporter is created from the environment only when none is configured and at
        // least one endpoint variable parses as an absolute URI.
        if (useEnv && exporters.Count == 0 &&
            (GetEnvUri("OTEL_EXPORTER_OTLP_ENDPOINT") ?? GetEnvUri("OTEL_EXPORTER_OTLP_TRACES_ENDPOINT") ??
             GetEnvUri("OTEL_EXPORTER_OTLP_LOGS_ENDPOINT") ?? GetEnvUri("OTEL_EXPORTER_OTLP_METRICS_ENDPOINT")) is not null)
        {
            exporters.Add(new BelemetryOtlpExporterOptions());
        }

        foreach (var exporter in exporters)
        {
            if (useEnv)
            {
                // The ??= assignments let configured endpoints win over environment ones.
                exporter.Endpoint ??= GetEnvUri("OTEL_EXPORTER_OTLP_ENDPOINT");
                exporter.TracesEndpoint ??= GetEnvUri("OTEL_EXPORTER_OTLP_TRACES_ENDPOINT");
                exporter.LogsEndpoint ??= GetEnvUri("OTEL_EXPORTER_OTLP_LOGS_ENDPOINT");
                exporter.MetricsEndpoint ??= GetEnvUri("OTEL_EXPORTER_OTLP_METRICS_ENDPOINT");

                // TryAdd keeps configured headers: an environment header with the same key is
                // ignored. For example, "api-key=abc,x=%20y" adds api-key = "abc" and x = " y".
                if (GetEnv("OTEL_EXPORTER_OTLP_HEADERS") is { } headers)
                {
                    foreach (var pair in headers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        var eq = pair.IndexOf('=');
                        if (eq > 0)
                        {
                            exporter.Headers.TryAdd(Uri.UnescapeDataString(pair.Substring(0, eq).Trim()), Uri.UnescapeDataString(pair.Substring(eq + 1).Trim()));
                        }
                    }
                }
                // IsProtocolSet and the similar flags below let an explicit setting win over the
                // environment. An unknown protocol only warns and keeps the current one.
                if (!exporter.IsProtocolSet && GetEnv("OTEL_EXPORTER_OTLP_PROTOCOL") is { } protocol)
                {
                    if (protocol.Equals("http/json", StringComparison.OrdinalIgnoreCase))
                    {
                        exporter.Protocol = BelemetryOtlpProtocol.HttpJson;
                    }
                    else if (protocol.Equals("http/protobuf", StringComparison.OrdinalIgnoreCase))
                    {
                        exporter.Protocol = BelemetryOtlpProtocol.HttpProtobuf;
                    }
                    else if (protocol.Equals("grpc", StringComparison.OrdinalIgnoreCase))
                    {
                        exporter.Protocol = BelemetryOtlpProtocol.Grpc;
                    }
                    else
                    {
                        StartupWarnings.Add($"OTEL_EXPORTER_OTLP_PROTOCOL is '{protocol}', which Belemetry does not know " +
                            $"(http/protobuf, http/json or grpc); the OTLP exporter uses {exporter.Protocol}.");
                    }
                }
                // An unrecognised compression value is ignored without a warning.
                if (!exporter.IsCompressionSet &&
                    GetEnv("OTEL_EXPORTER_OTLP_COMPRESSION") is { } compression)
                {
                    if (compression.Equals("gzip", StringComparison.OrdinalIgnoreCase))
                    {
                        exporter.Compression = BelemetryCompression.Gzip;
                    }
                    else if (compression.Equals("none", StringComparison.OrdinalIgnoreCase))
                    {
                        exporter.Compression = BelemetryCompression.None;
                    }
                }
                // The value is in milliseconds and must be a positive integer. For example,
                // "10000" gives 10 seconds, while "0" or "abc" leaves the timeout unchanged.
                if (!exporter.IsTimeoutSet && GetEnv("OTEL_EXPORTER_OTLP_TIMEOUT") is { } timeout &&
                    int.TryParse(timeout, NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds) && milliseconds > 0)
                {
                    exporter.Timeout = TimeSpan.FromMilliseconds(milliseconds);
                }
            }

            // The default endpoint depends on the protocol, so the protocol has to be resolved
            // before this line.
            exporter.Endpoint ??= BelemetryOtlpExporter.DefaultEndpoint(exporter.Protocol);
        }

        if (IsBrowser)
        {
            // The browser cannot speak gRPC. A gRPC exporter that names an absolute browser endpoint exports
            // there over OTLP/HTTP instead; any other gRPC exporter is skipped.
            foreach (var exporter in exporters)
            {
                // Only an absolute BrowserEndpoint qualifies; a gRPC exporter with a relative one
                // is removed below.
                if (exporter.Protocol == BelemetryOtlpProtocol.Grpc &&
                    exporter.BrowserEndpoint is { IsAbsoluteUri: true } browserEndpoint)
                {
                    exporter.Protocol = BelemetryOtlpProtocol.HttpProtobuf;
                    exporter.Endpoint = browserEndpoint;
                    // The per-signal endpoints are cleared, so Endpoint remains the exporter's
                    // only address.
                    exporter.TracesEndpoint = exporter.LogsEndpoint = exporter.MetricsEndpoint = null;
                }
            }
            // One warning is added no matter how many gRPC exporters are removed.
            if (exporters.RemoveAll(exporter => exporter.Protocol == BelemetryOtlpProtocol.Grpc) > 0)
            {
                StartupWarnings.Add("An OTLP exporter uses the gRPC protocol, which the browser cannot speak; it is skipped in WebAssembly. " +
                    "Use OTLP/HTTP there, or give it an absolute OTLP/HTTP BrowserEndpoint.");
            }
        }

        return exporters;
    }

    public List<string> StartupWarnings { get; } = [];

    /// <summary>
    /// Returns null when the variable is unset or blank, or when its value does not parse as an
    /// absolute URI.
    /// </summary>
    static Uri? GetEnvUri(string name) => GetEnv(name) is { } value && Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>
    /// The environment value fills exporters that lack one. With addAlone, it also creates one
    /// exporter when none is configured. Exporters whose value is still null or blank are then
    /// dropped, including a configured whitespace value that the environment never replaced.
    /// </summary>
    static List<T> ResolveFromEnvironment<T>(List<T> configured, string? envValue, bool addAlone, Func<T> create, Func<T, string?> get, Action<T, string> set)
    {
        var exporters = configured.ToList();
        if (envValue is not null)
        {
            if (addAlone && exporters.Count == 0)
            {
                exporters.Add(create());
            }
            foreach (var exporter in exporters)
            {
                if (get(exporter) is null)
                {
                    set(exporter, envValue);
                }
            }
        }
        return exporters.Where(exporter => !string.IsNullOrWhiteSpace(get(exporter))).ToList();
    }

    /// <summary>
    /// addAlone is true, so APPLICATIONINSIGHTS_CONNECTION_STRING on its own creates an Azure
    /// Monitor exporter.
    /// </summary>
    static List<BelemetryAzureMonitorExporterOptions> ResolveAzure(BelemetryOptions options, bool useEnv) =>
        ResolveFromEnvironment(options.AzureMonitorExporters, useEnv ? GetEnv("APPLICATIONINSIGHTS_CONNECTION_STRING") : null,
                               addAlone: true, create: () => new(), get: exporter => exporter.ConnectionString, set: (exporter, value) => exporter.ConnectionString = value);

    List<BelemetrySentryExporterSettings> ResolveSentry(BelemetryOptions options, bool useEnv)
    {
        // addAlone is false, so SENTRY_DSN only fills configured Sentry exporters and never
        // creates one.
        var configured = ResolveFromEnvironment(options.SentryExporters, useEnv ? GetEnv("SENTRY_DSN") : null,
                                                addAlone: false, create: () => new(), get: exporter => exporter.Dsn, set: (exporter, value) => exporter.Dsn = value);
        var exporters = new List<BelemetrySentryExporterSettings>(configured.Count);
        for (var i = 0; i < configured.Count; i++)
        {
            try
            {
                exporters.Add(new BelemetrySentryExporterSettings(configured[i], BelemetrySentryDsn.Parse(configured[i].Dsn)));
            }
            catch (FormatException ex)
            {
                // The index counts the exporters left after blank DSNs were filtered, so it can
                // differ from the position in options.SentryExporters.
                StartupWarnings.Add($"The Sentry exporter #{i} is skipped: its DSN is invalid ({ex.Message}) - " +
                    "expected https://<public key>@<host>/<project id>, as the project's Client Keys page shows it. No error reaches Sentry through it.");
            }
        }
        return exporters;
    }

    /// <summary>
    /// Starts from the severity mapped from LogLevel.None and keeps the lowest severity across
    /// exporters. If any exporter maps to null, the result is null at once. An empty list returns
    /// the starting value.
    /// </summary>
    static BelemetrySeverity? LeastSevere(IReadOnlyList<BelemetrySentryExporterSettings> exporters)
    {
        BelemetrySeverity? least = BelemetryLogger.ToMinimumSeverity(LogLevel.None);
        foreach (var exporter in exporters)
        {
            var severity = BelemetryLogger.ToMinimumSeverity(exporter.Options.MinimumEventLevel);
            if (severity is null)
            {
                return null;
            }
            if (severity < least)
            {
                least = severity;
            }
        }
        return least;
    }

    /// <summary>
    /// A blank value is treated the same as an unset variable.
    /// </summary>
    static string? GetEnv(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    static string? GetEntryVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion is { } informational)
        {
            var plus = informational.IndexOf('+');
            return plus > 0 ? informational[..plus] : informational;
        }
        return assembly?.GetName().Version?.ToString();
    }

    /// <summary>
    /// Computed once per process from this library's own assembly, not the entry assembly, and
    /// falls back to "0.0.0" when no version is found.
    /// </summary>
    public static string SdkVersion { get; } = ResolveSdkVersion();

    static string ResolveSdkVersion()
    {
        var informational = typeof(BelemetrySettings).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational is null)
        {
            return typeof(BelemetrySettings).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        }
        var plus = informational.IndexOf('+');
        return plus > 0 ? informational[..plus] : informational;
    }
}
