using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Bit.BevTools;

[SuppressMessage("NRT", "cs8618", Justification = "EntryPoint is set at startup (registered or deferred), never by members.")]
internal sealed class BevToolsLoaderContext
{
    private readonly object _lock = new object();
    private Task<IBevToolsEntryPoint>? _loading;

    // 0 until the host kind is known, then 1 standalone, 2 multi-user.
    // Multi-user means the app registers an ASP.NET Core server (IServer), looked up by name
    // because the loader does not reference ASP.NET Core hosting.
    private int _multiUserHost;

    public BevToolsLoaderContext(BevToolsLoaderOptions options, IServiceCollection services)
    {
        Options = options;
        Services = services;

        StartupDecision = string.Empty;
    }

    public BevToolsLoaderOptions Options { get; }
    public IServiceCollection Services { get; }

    /// <summary>
    /// True once the entry point was registered at startup.
    /// </summary>
    public bool RegisteredAtStartup { get; private set; }

    /// <summary>
    /// Why the entry point was, or was not, registered at startup.
    /// </summary>
    public string StartupDecision { get; private set; }

    /// <summary>
    /// The resolved entry point, or null when Bit.BevTools.dll is not part of the app.
    /// </summary>
    public IBevToolsEntryPoint? EntryPoint { get; private set; }

    /// <summary>
    /// Why Bit.BevTools could not be loaded, if it was supposed to be.
    /// </summary>
    public string? LoadError { get; private set; }

    /// <summary>
    /// True when the attempt to download Bit.BevTools failed.
    /// </summary>
    public bool LoadFailedToDownload { get; private set; }

    /// <summary>
    /// Counts the configurations the loader applied at startup.
    /// </summary>
    internal int StartupConfigurationsApplied { get; set; }

    /// <summary>
    /// The logs connection started at startup, or null when there is none.
    /// </summary>
    public BevToolsAutoStartLogs? AutoStartLogs { get; private set; }

    /// <summary>
    /// Created on first call and reused afterwards, so repeated calls share one logs connection.
    /// </summary>
    internal BevToolsAutoStartLogs StartAutoStartLogs() => AutoStartLogs ??= new(this);

    public bool IsMultiUserHost
    {
        [SuppressMessage("ReSharper", "InvertIf", Justification = "Negation is hard to understand.")]
        get
        {
            // Two threads may both see 0 and scan the services; they compute the same answer, so
            // the second write is harmless.
            int value = Volatile.Read(ref _multiUserHost);

            if (value == 0)
            {
                // The check looks only at what is registered at the moment of the first read, and
                // the answer is then kept for the lifetime of this context.
                value = Services.Any(d => d.ServiceType.FullName == "Microsoft.AspNetCore.Hosting.Server.IServer") ? 2 : 1;

                Volatile.Write(ref _multiUserHost, value);
            }

            return value == 2;
        }
    }

    internal (bool CanBeAttached, string Detail) ResolveAttach(IServiceProvider services) =>
        BevToolsAttachPolicy.Resolve(services, IsMultiUserHost, Options.AllowInMultiUserHost, Options.Authorize != null, "Set BevToolsLoaderOptions.AllowInMultiUserHost, with BevToolsLoaderOptions.Authorize, to allow it.");

    internal void Registered(IBevToolsEntryPoint entryPoint, string reason)
    {
        EntryPoint = entryPoint;

        RegisteredAtStartup = true;
        StartupDecision = reason;
    }

    /// <summary>
    /// Unlike Registered, this leaves RegisteredAtStartup false, so callers can tell a deferred
    /// entry point from one registered at startup.
    /// </summary>
    internal void Deferred(IBevToolsEntryPoint? attachNow, string reason)
    {
        EntryPoint = attachNow;

        StartupDecision = reason;
    }

    internal IBevToolsEntryPoint? TryLoadFromApp(out string? error)
    {
        if (!TryLoadAssembliesFromApp(out Assembly? bevTools, out error))
        {
            return null;
        }

        // An entry point that already exists is kept, so loading the assemblies again never
        // replaces it.
        return EntryPoint ??= Create(bevTools!, out error);
    }

    internal bool TryLoadAssembliesFromApp(out Assembly? bevTools, out string? error)
    {
        error = null;

        bevTools = null;

        List<string>? missing = null;

        foreach (string name in AssemblyNames())
        {
            Assembly? assembly = TryLoad(name, out Exception? exception);

            if (assembly != null)
            {
                if (name == "Bit.BevTools")
                {
                    bevTools = assembly;
                }
            }
            else
            {
                (missing ??= new List<string>()).Add($"{name} ({exception!.GetType().Name})");
            }
        }

        if (missing != null)
        {
            // For example, two missing names give "A (FileNotFoundException), B
            // (FileLoadException) are not among the assemblies this app started with."
            error = $"{string.Join(", ", missing)}" + (missing.Count == 1 ? " is" : " are") + " not among the assemblies this app started with.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Bit.BevTools always comes first; blank names are dropped, the rest are trimmed, and
    /// duplicates are removed by exact, case-sensitive match.
    /// </summary>
    private IEnumerable<string> AssemblyNames() => new[] { "Bit.BevTools" }.Concat(Options.AdditionalAssemblies.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())).Distinct(StringComparer.Ordinal);

    private static Assembly? TryLoad(string name, out Exception? exception)
    {
        exception = null;

        // An assembly that is already loaded is reused rather than loaded a second time.
        if (FindLoaded(name) is { } loaded)
        {
            return loaded;
        }

        try
        {
            // Only the three loading failures are caught here; any other exception propagates to
            // the caller.
            return Assembly.Load(new AssemblyName(name));
        }
        catch (Exception e) when (e is FileNotFoundException or FileLoadException or BadImageFormatException)
        {
            exception = e;

            return null;
        }
    }

    private static Assembly? FindLoaded(string name)
        => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.Ordinal));

    internal bool TryAddServices(IBevToolsEntryPoint entryPoint, IServiceCollection services, out string reason)
    {
        try
        {
            // A version mismatch raised inside the entry point becomes a readable reason instead
            // of an exception thrown during service registration.
            return entryPoint.TryAddServices(services, this, out reason);
        }
        catch (Exception e) when (IsVersionMismatch(e))
        {
            reason = VersionMismatch(entryPoint, e);

            return false;
        }
    }

    /// <summary>
    /// Makes sure Bit.BevTools.dll is loaded, downloading it when it is not part of the app.
    /// Idempotent, and safe to await from every component.
    /// </summary>
    public Task<IBevToolsEntryPoint> LoadAsync(IJSRuntime js)
    {
        IBevToolsEntryPoint? entryPoint = EntryPoint;

        // The fast path needs both the entry point and every assembly loaded; otherwise the
        // assemblies still have to be loaded.
        if (entryPoint != null && AssemblyNames().All(name => FindLoaded(name) != null))
        {
            return Task.FromResult(entryPoint);
        }

        lock (_lock)
        {
            // Concurrent callers share one running attempt, while a finished attempt is replaced,
            // so a failed result is not cached and the next call tries again.
            if (_loading == null || _loading.IsCompleted)
            {
                _loading = LoadCoreAsync(js);
            }

            return _loading;
        }
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The one assembly loaded here is Bit.BevTools, which the DynamicDependency on Create keeps, and whose embedded ILLink.Descriptors.xml then keeps whole, with everything it depends on.")]
    private async Task<IBevToolsEntryPoint> LoadCoreAsync(IJSRuntime js)
    {
        // Cleared on each attempt, so the flag reflects only the latest try.
        LoadFailedToDownload = false;
        List<string> names = AssemblyNames().ToList();

        try
        {
            // A copy shipped with the app is used directly and nothing is downloaded.
            if (TryLoadFromApp(out string? error) is { } bundled)
            {
                LoadError = error;

                return bundled;
            }

            // Checked before downloading, because the runtime keeps a failed download until the
            // page reloads.
            if (await IsOfflineAsync(js))
            {
                LoadFailedToDownload = true;
                LoadError = $"{string.Join(", ", names)} could not be downloaded: the browser is offline.";

                return null!;
            }

            try
            {
                await new Microsoft.AspNetCore.Components.WebAssembly.Services.LazyAssemblyLoader(js).LoadAssembliesAsync(names.Select(name => $"{name}.wasm"));
            }
            catch (Exception e)
            {
                LoadError = await DescribeLoadFailureAsync(js, names, e);

                return null!;
            }

            Assembly? assembly = FindLoaded("Bit.BevTools");

            if (assembly == null)
            {
                LoadError = "LazyAssemblyLoader did not load Bit.BevTools.";

                return null!;
            }

            if (EntryPoint == null)
            {
                // Version mismatch, in either direction, so the app keeps running; only BevTools stays out of it.
                EntryPoint = Create(assembly, out error);
            }
            else
            {
                error = null;
            }

            LoadError = error;

            return EntryPoint!;
        }
        catch (Exception e)
        {
            // Not cached: a later attempt goes through the download again.
            LoadError = $"Loading Bit.BevTools failed: {e.GetType().Name}: {e.Message}";

            return null!;
        }
    }

    /// <summary>
    /// Says why the framework could not download the app's assemblies.
    /// The connection stays off from then on, because the framework remembers the failed download for the page.
    /// </summary>
    private async Task<string> DescribeLoadFailureAsync(IJSRuntime js, List<string> names, Exception exception)
    {
        string which = names.Count == 0 ? "Bit.BevTools" : string.Join(", ", names);
        string message = exception.Message;

        // A message naming this item-group marker means the assembly is not set up for lazy
        // loading, which a reload cannot change, so LoadFailedToDownload stays false.
        if (message.Contains("BlazorWebAssemblyLazyLoad", StringComparison.Ordinal))
        {
            // The assembly is not marked for lazy loading, so the download cannot work at all.
            return $"Loading {which} failed: {message}";
        }

        LoadFailedToDownload = true;

        return $"{which} could not be downloaded: " + (await IsOfflineAsync(js)
            ? "the browser went offline."
            : DescribeDownloadError(message))
            + " The runtime keeps a failed download until the page is reloaded: reload it to try again.";
    }

    private static async Task<bool> IsOfflineAsync(IJSRuntime js)
    {
        try
        {
            // When the JS call itself throws, the browser is treated as online and the download is
            // attempted.
            return !await js.GetValueAsync<bool>("navigator.onLine");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turns the browser's fetch error into text.
    /// The framework wraps it as "(https://host/_framework/Bit.BevTools.wasm) &lt;failure note&gt; &lt;reason&gt;",
    /// so anything past the last "failed " is the browser's reason.
    /// </summary>
    internal static string DescribeDownloadError(string message)
    {
        // For example, "... failed 404 Not Found" gives "the server answered HTTP 404 Not Found.",
        // and "... failed 0" gives "no answer from the server.".
        int marker = message.LastIndexOf(" failed ", StringComparison.Ordinal);

        if (marker >= 0)
        {
            ReadOnlySpan<char> detail = message.AsSpan(marker + " failed ".Length);
            int newline = detail.IndexOfAny('\r', '\n');

            detail = (newline < 0 ? detail : detail[..newline]).Trim();

            // Matches a three-digit status that is either the whole detail or followed by a space.
            if (detail.Length >= 3 && char.IsAsciiDigit(detail[0]) && char.IsAsciiDigit(detail[1]) && char.IsAsciiDigit(detail[2])
                && (detail.Length == 3 || detail[3] == ' '))
            {
                return $"the server answered HTTP {detail.ToString()}.";
            }

            if (detail.Length >= 1 && detail[0] == '0' && (detail.Length == 1 || detail[1] == ' '))
            {
                // Fetch uses 0 for network errors and CORS rejections alike.
                string reason = detail[1..].Trim().ToString();

                return "no answer from the server" + (reason.Length == 0 ? "." : $" ({reason}).");
            }
        }

        // When no status can be found, the whole message is returned, ending in exactly one
        // period.
        return message.EndsWith('.') ? message : $"{message}.";
    }

    [UnconditionalSuppressMessage("Trimming", "IL2035:Unresolved assembly in DynamicDependencyAttribute", Justification = "A build may leave Bit.BevTools out, in which case the loader passes everything through.")]
    private static IBevToolsEntryPoint? Create(Assembly assembly, out string? error)
    {
        try
        {
            // The attribute names the entry point type, which Activator creates through a public
            // parameterless constructor; a type that does not implement the interface yields null.
            if (assembly.GetCustomAttribute<BevToolsEntryPointAttribute>() is { } descriptor && Activator.CreateInstance(descriptor.EntryPointType) is IBevToolsEntryPoint entryPoint)
            {
                error = null;

                return entryPoint;
            }
        }
        catch (Exception e) when (IsVersionMismatch(e))
        {
            // The attribute and the loader are a pair, and this is how a half-and-half update shows up.
        }

        // Reached when the attribute is missing, the type does not implement the interface, or
        // creation raised a mismatch exception.
        error = VersionMismatch(assembly.GetName());

        return null;
    }

    /// <summary>
    /// These are the exceptions raised when a type or member compiled against one version of a
    /// package is missing from, or different in, the other.
    /// </summary>
    internal static bool IsVersionMismatch(Exception exception)
        => exception is TypeLoadException or MissingMemberException or InvalidCastException;

    internal static string VersionMismatch(IBevToolsEntryPoint entryPoint, Exception exception)
        => $"{VersionMismatch(entryPoint.GetType().Assembly.GetName())} ({exception.GetType().Name}: {exception.Message})";

    private static string VersionMismatch(AssemblyName assembly)
        => $"{assembly.Name} {assembly.Version} does not work with this Bit.BevTools.Loader {typeof(BevToolsLoaderContext).Assembly.GetName().Version}: reference the same version of both packages.";
}
