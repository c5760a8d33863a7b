using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Bit.BevTools;

/// <summary>
/// Opens BevTools from inside the app on this circuit and keeps what happened
/// there for showing afterwards. <see cref="OpenAsync"/> opens it, and
/// <see cref="CanOpen"/> tells whether this circuit could open it at all.
/// </summary>
public sealed class BevToolsLoader : IDisposable
{
    private readonly BevToolsLoaderContext _context;
    private readonly IServiceProvider _services;
    private readonly IJSRuntime _js;

    private IBevToolsAttachment? _attachment;
    private bool? _canOpen;
    private bool _authorized;
    /// <summary>
    /// Counts attempts; an attempt that finds this changed after an await knows a newer one started
    /// and gives up quietly.
    /// </summary>
    private int _openings;
    private bool _downloadFailed;

    internal BevToolsLoader(BevToolsLoaderContext context, IServiceProvider services, IJSRuntime js)
    {
        _context = context;
        _services = services;
        _js = js;
    }

    /// <summary>
    /// Whether this circuit could open BevTools at all, without downloading it
    /// or authorizing the user; when not, <see cref="Problem"/> names why.
    /// Computed once per circuit.
    /// </summary>
    public bool CanOpen => _canOpen ??= ResolveCanOpen();

    /// <summary>Whether this circuit has BevTools open: standing, or opened here.</summary>
    public bool IsActive => _context.RegisteredAtStartup || _attachment is { IsEnabled: true };

    /// <summary>
    /// Why this circuit did not open on the last attempt, <see langword="null"/>
    /// after one that did. The app can show it, log it, or carry it as the
    /// caller's answer.
    /// </summary>
    public string? Problem { get; private set; }

    /// <summary>Whether the download behind <see cref="Problem"/> failed rather than the user being refused.</summary>
    private bool DownloadFailed
    {
        set => _downloadFailed = value;
    }

    /// <summary>
    /// Raised when an attempt to open BevTools on this circuit finished,
    /// including one that did not open, to show <see cref="Problem"/>.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Opens BevTools on this circuit: authorizes the user, downloads BevTools,
    /// and attaches it here. Every failure is reported through
    /// <see cref="Problem"/> and <see langword="false"/>, never thrown to the caller.
    /// </summary>
    public Task<bool> OpenAsync()
        => OpenCoreAsync(null, null);

    /// <summary>
    /// Each await is followed by a check of the attempt number, so only the latest of overlapping
    /// calls sets Problem or raises Changed.
    /// </summary>
    private async Task<bool> OpenCoreAsync(string? panelId, string? query)
    {
        if (!CanOpen)
            return false;

        // Taken before the first await, so two calls started back to back get 1 and 2 and the
        // first one drops out.
        var opening = ++_openings;
        var problem = await AuthorizeAsync(logFailure: true);
        // A stale attempt returns false without touching Problem, leaving the answer to the newer
        // one.
        if (opening != _openings)
            return false;

        if (problem is not null)
        {
            // Cleared on refusal so PanelType hides a panel that an earlier accepted user had
            // opened.
            _authorized = false;
            return Fail(problem);
        }

        _authorized = true;
        IBevToolsEntryPoint? entryPoint;
        // The download runs as BevTools' own work, so its HTTP is not recorded as the app's.
        using (BevToolsHooks.BeginOwnWork())
        {
            entryPoint = await _context.LoadAsync(_js);
        }

        if (opening != _openings)
            return false;

        // Falls back to a fixed message when the context names no error, and passes on whether the
        // download itself failed.
        if (entryPoint is null)
            return Fail(_context.LoadError ?? "Bit.BevTools could not be loaded.", _context.LoadFailedToDownload);

        try
        {
            // Attaching happens once per circuit, so keep what it returned:
            // re attaching would push BevTools' services again.
            _attachment ??= entryPoint.Attach(_services, _context);

            // An attachment that is not enabled names its own reason.
            if (!_attachment.IsEnabled)
                return Fail(_attachment.Reason);

            var failure = _attachment.Open(panelId, query);
            if (failure is not null)
                return Fail(failure);
        }
        catch (Exception ex)
        {
            // A version mismatch gets its own message naming the entry point; any other exception
            // is reported by type and message.
            return Fail(BevToolsLoaderContext.IsVersionMismatch(ex)
                ? BevToolsLoaderContext.VersionMismatch(entryPoint, ex)
                : $"Attaching BevTools failed: {ex.GetType().Name}: {ex.Message}");
        }

        Problem = null;
        DownloadFailed = false;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// What BevTools renders here: its panel while it is open, and nothing when
    /// it is not active or this circuit's user was not accepted by
    /// <see cref="BevToolsLoaderOptions.Authorize"/>.
    /// </summary>
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)]
    internal Type? PanelType
    {
        get
        {
            // With an Authorize check configured, the panel stays hidden until this circuit's user
            // has been accepted; without one, being active is enough.
            if (!IsActive || (!_authorized && _context.Options.Authorize is not null))
                return null;

            return _context.EntryPoint?.PanelType;
        }
    }

    /// <summary>
    /// Asks <see cref="BevToolsLoaderOptions.Authorize"/> about this circuit's
    /// current user and gives back why BevTools is not for that user, or
    /// <see langword="null"/> when it is (or when there is no such check).
    /// </summary>
    private async Task<string?> AuthorizeAsync(bool logFailure)
    {
        var authorize = _context.Options.Authorize;
        if (authorize is null)
            return null;

        // Asking who may watch runs the app's own code, so it runs as BevTools'
        // own work and is not recorded as the app's.
        IDisposable own;
        try
        {
            // Prefers the loaded entry point's own scope and uses the hooks' scope before anything
            // is loaded; either may throw, which is reported instead of thrown.
            own = _context.EntryPoint?.BeginOwnWork() ?? BevToolsHooks.BeginOwnWork();
        }
        catch (Exception ex)
        {
            return BevToolsLoaderContext.IsVersionMismatch(ex)
                ? BevToolsLoaderContext.VersionMismatch(_context.EntryPoint, ex)
                : $"BevTools is not opened here: Bit.BevTools failed before asking BevToolsLoaderOptions.Authorize: {ex.GetType().Name}: {ex.Message}";
        }

        using (own)
        {
            try
            {
                return await authorize(_services)
                    ? null
                    : "BevTools is not opened here: BevToolsLoaderOptions.Authorize did not accept the current user.";
            }
            catch (Exception ex)
            {
                // Tells the message whether the warning reached a logger, so "(logged)" appears
                // only when it did.
                var logged = false;

                if (logFailure)
                {
                    // Logging is best effort: a failing logger must not replace the answer about
                    // Authorize.
                    try
                    {
                        var logger = _services.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();

                        if (logger is not null)
                        {
                            logger.CreateLogger("Bit.BevTools")
                                .LogWarning(ex, "BevToolsLoaderOptions.Authorize threw; BevTools stays closed.");

                            logged = true;
                        }
                    }
                    catch
                    {
                    }
                }

                return $"BevTools is not opened here: BevToolsLoaderOptions.Authorize threw {ex.GetType().Name}{(logged ? " (logged)." : ".")}";
            }
        }
    }

    private bool Fail(string problem, bool downloadFailed = false)
    {
        Problem = problem;
        DownloadFailed = downloadFailed;
        Changed?.Invoke();
        return false;
    }

    /// <summary>
    /// Hosts that attached at startup can always open; others ask the attach policy once and keep
    /// its reason as the first Problem.
    /// </summary>
    private bool ResolveCanOpen()
    {
        if (_context.RegisteredAtStartup)
            return true;

        var (enablesLogging, whenNot) = _context.ResolveAttach(_services);
        if (!enablesLogging)
        {
            Problem = $"BevTools is not opened here: {whenNot}";
            return false;
        }

        return enablesLogging;
    }

    /// <summary>
    /// Dropping the handlers stops later attempts from reaching panels disposed with this scope.
    /// </summary>
    public void Dispose()
    {
        _attachment?.Dispose();
        _attachment = null;
        Changed = null;
    }
}
