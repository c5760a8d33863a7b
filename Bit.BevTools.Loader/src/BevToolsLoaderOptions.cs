namespace Bit.BevTools;

/// <summary>
/// Configures how an app is loaded up into Bit.BevTools and enables logging.
/// </summary>
public sealed class BevToolsLoaderOptions
{
    private bool _allowInMultiUserHost;
    private Func<IServiceProvider, ValueTask<bool>>? _authorize;
    private string? _toggleShortcut;
    private BevToolsAutoStart _autoStart;
    /// <summary>
    /// Both the framework instrumentation and HTTP tracking start on; AutoStart starts with
    /// nothing.
    /// </summary>
    private bool _useFrameworkInstrumentation = true;
    private bool _trackHttp = true;
    private Microsoft.Extensions.Logging.LogLevel _minimumLogLevel = Microsoft.Extensions.Logging.LogLevel.Information;
    /// <summary>
    /// Default buffer size per circuit before BevTools reads it; the buffer itself raises anything
    /// below 1 to 1.
    /// </summary>
    private int _maxLogs = 1000;

    /// <summary>
    /// Actions applied to BevTools' own configuration objects, typed as object so this assembly
    /// needs no reference to those types.
    /// </summary>
    internal List<System.Action<object>> BevToolsConfigurations { get; } = [];

    /// <summary>
    /// Adds a configuration of BevTools' own options (a BevToolsOptions, passed as object), applied
    /// when BevTools is registered or attached.
    /// </summary>
    public BevToolsLoaderOptions ConfigureBevTools(System.Action<object> configure)
    {
        BevToolsConfigurations.Add(configure);
        return this;
    }

    /// <summary>
    /// Download and attach BevTools to this app at startup (the default). Set to
    /// <see langword="false"/> to keep startup lean and attach later, through the
    /// <see cref="BevToolsLoader"/> provided as a service.
    /// </summary>
    public bool? RegisterAtStartup { get; set; }

    /// <summary>
    /// Whether <see cref="Authorize"/> may make BevTools available to the users of
    /// a host that serves many users (Blazor Server, or Blazor WebAssembly
    /// prerendered from it).
    /// </summary>
    public bool AllowInMultiUserHost { get => _allowInMultiUserHost; set => _allowInMultiUserHost = value; }

    /// <summary>
    /// Who may use BevTools in this app, asked of the circuit's services every
    /// time BevTools may be opened for it. <see langword="null"/> means no check.
    /// </summary>
    public Func<IServiceProvider, ValueTask<bool>>? Authorize { get => _authorize; set => _authorize = value; }

    /// <summary>
    /// Instrument the app's own .NET framework activity (components, HTTP, the
    /// process) with activities and metrics, and show it in the panel. On by default.
    /// </summary>
    public bool UseFrameworkInstrumentation { get => _useFrameworkInstrumentation; set => _useFrameworkInstrumentation = value; }

    /// <summary>
    /// Track outgoing requests. On by default.
    /// </summary>
    public bool TrackHttp { get => _trackHttp; set => _trackHttp = value; }

    /// <summary>
    /// A keyboard shortcut that opens BevTools from anywhere in the app, for
    /// example "Ctrl+Alt+D"; null (the default) is no shortcut.
    /// </summary>
    public string? ToggleShortcut { get => _toggleShortcut; set => _toggleShortcut = value; }

    /// <summary>
    /// What BevTools starts collecting before it is attached, such as
    /// <see cref="BevToolsAutoStart.Logs"/>.
    /// </summary>
    public BevToolsAutoStart AutoStart { get => _autoStart; set => _autoStart = value; }

    /// <summary>Put BevTools' badge wherever the app already shows one, when it does.</summary>
    public bool ShowBadge { get; set; } = true;

    /// <summary>Only entries of this level and above are copied out of the app's ILogger.</summary>
    public Microsoft.Extensions.Logging.LogLevel MinimumLogLevel { get => _minimumLogLevel; set => _minimumLogLevel = value; }

    /// <summary>
    /// How many log entries a circuit keeps, copied out of the app's ILogger,
    /// before BevTools is attached and reads them. Once full, the oldest entries
    /// are dropped and counted.
    /// </summary>
    public int MaxLogs { get => _maxLogs; set => _maxLogs = value; }

    /// <summary>
    /// Optional logging assemblies BevTools should also load along its own.
    /// </summary>
    public List<string> AdditionalAssemblies { get; } = [];
}
