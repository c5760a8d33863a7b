/*
 * Connects the .NET telemetry pipeline to a browser-side JavaScript module through JS interop.
 * StartAsync imports and starts the module once under a lock, attaches a callback object, keeps
 * the returned attachment handle and then reconciles consent with the page's context. The public
 * calls for consent, user, diagnostics, downloads and request sending each run StartAsync first
 * and quietly give up on interop failures. The browser calls back into Apply, RelayAsync,
 * DrainForUnload and OnDiagnosticTrigger. DisposeAsync sets a flag that an in-flight start checks
 * after each await, and then releases the module.
 */
using System.Text.Json;
using Microsoft.JSInterop;

namespace Bit.Belemetry;

internal sealed class BelemetryJsBridge : IAsyncDisposable
{
    private readonly IJSRuntime? _js;
    private readonly BelemetrySettings _settings;
    private readonly BelemetryPipeline _pipeline;
    private readonly BelemetryConsentState _consent;
    private readonly BelemetryBrowserBridgeRegistry _registry;
    private readonly BelemetryRelaySource _relaySource;
    private IJSObjectReference? _module;
    private DotNetObjectReference<BelemetryJsCallbacks>? _callbacks;
    private int _attachment;
    private bool _disposed;
    private BelemetryJsContext? _context;
    private readonly SemaphoreSlim _startLock = new(1, 1);

    public BelemetryPageConsent PageConsent { get; } = new();

    public BelemetryJsBridge(
        BelemetrySettings settings,
        BelemetryPipeline pipeline,
        BelemetryConsentState consent,
        BelemetryBrowserBridgeRegistry registry,
        IJSRuntime? js = null)
    {
        _js = js;
        _settings = settings;
        _pipeline = pipeline;
        _consent = consent;
        _registry = registry;
        // The relay rate limiter is built only on the server; in the browser the relay source gets
        // null. Its first argument is at least 1: MaxQueueSize 0 and PendingLimit -5 give 1 + 0 =
        // 1. The per-minute relay limit and a one-minute window are passed with it.
        _relaySource = new BelemetryRelaySource(settings.IsServer
            ? new BelemetryRateLimiter(Math.Max(1, settings.Options.Browser.MaxQueueSize) +
                Math.Max(0, settings.Options.Consent.PendingLimit), settings.Options.Browser.MaxRelayedPerMinute, TimeSpan.FromMinutes(1))
            : null);
    }

    private BelemetryJsContext? Context { set => _context = value; }
    /// <summary>
    /// Unload draining is offered only in the browser, when .NET telemetry is collected and
    /// exporters exist.
    /// </summary>
    private bool UnloadDrain => _settings.IsBrowser && _settings.CollectDotnet && _settings.HasExporters;

    public event Action<BelemetryJsContext>? ContextChanged;

    public event Action<string, string>? DiagnosticTriggered;

    public async ValueTask<bool> StartAsync()
    {
        if (_disposed || _js is null || !_settings.Options.Enabled || !_settings.Options.Browser.Enabled) return false;
        // This is a lock-free fast path once the module is published; the check is repeated under
        // the lock because another caller may have finished while this one waited.
        if (_module is not null) return true;

        await _startLock.WaitAsync();
        // These locals own the new resources until they move into fields; anything still set when
        // the finally block runs is released there.
        IJSObjectReference? module = null;
        DotNetObjectReference<BelemetryJsCallbacks>? callbacks = null;
        var attachment = 0;
        try
        {
            // _disposed is rechecked after every await because DisposeAsync runs without the lock;
            // returning early lets the finally block release the half-built module.
            if (_disposed) return false;
            if (_module is not null) return true;
            module = await _js.InvokeAsync<IJSObjectReference>("import", "./_content/Bit.Belemetry/bit-belemetry.js");
            if (_disposed) return false;
            var started = await module.InvokeAsync<bool>("isStarted");
            // fresh is true when this import is the first start of the module in the page. It
            // shapes the config and triggers the page-route warning only once.
            var fresh = !started;
            if (_disposed) return false;
            await module.InvokeVoidAsync("start", BelemetryBrowserConfigFactory.ToElement(
                BelemetryBrowserConfigFactory.Create(_settings, fresh)));
            if (_disposed) return false;
            if (fresh) _pipeline.WarnIfNoPageRoutes();
            callbacks = DotNetObjectReference.Create(new BelemetryJsCallbacks(this));
            var relay = _settings.BrowserTransport == BelemetryBrowserTransport.Relay;
            var maxRelayBytes = relay && _settings.IsServer
                ? Math.Max(0, _settings.Options.Browser.MaxRelayMessageBytes)
                : 0;
            // The capabilities JSON is built by hand, with invariant digits. With relay on the
            // server, MaxRelayMessageBytes 65536 and UnloadDrain false, it gives
            // {"relay":true,"unloadDrain":false,"maxRelayBytes":65536}; a size of zero or less
            // omits maxRelayBytes.
            var capabilitiesJson = $"{{\"relay\":{(relay ? "true" : "false")}" +
                $",\"unloadDrain\":{(UnloadDrain ? "true" : "false")}" +
                $"{(maxRelayBytes > 0 ? ",\"maxRelayBytes\":" + maxRelayBytes.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")}}}";
            // The document is disposed after the call, so the root element is only used while it
            // lives. A nonzero attachment later tells ReleaseAsync to detach.
            using (var capabilities = JsonDocument.Parse(capabilitiesJson))
                attachment = await module.InvokeAsync<int>("attachDotNet", callbacks, capabilities.RootElement);
            if (_disposed) return false;

            // Moving the objects into fields and nulling the locals hands ownership over, so the
            // finally block does not release them.
            _module = module;
            _callbacks = callbacks;
            _attachment = attachment;
            module = null;
            callbacks = null;

            // Outside the server, the shared registry routes requests, consent and user changes to
            // this bridge; DisposeAsync clears the routes only while they still point here.
            if (!_settings.IsServer)
            {
                _registry.SendRequests = SendRequestsAsync;
                _registry.SetConsent = features => SetConsentAsync(features);
                _registry.SetUser = userId => SetUserAsync(userId);
            }

            var context = await GetContextAsync();
            if (_disposed) return false;
            if (context is not null) await SynchronizeAsync(context);
            return !_disposed;
        }
        catch (Exception ex) when (IsUnavailable(ex)) { return false; }
        finally
        {
            // The module is released before the lock, and the inner finally frees the lock even if
            // the release throws.
            try
            {
                if (module is not null)
                    await ReleaseAsync(module, callbacks, attachment);
            }
            finally { _startLock.Release(); }
        }
    }

    private async Task SynchronizeAsync(BelemetryJsContext context)
    {
        // When local consent is decided and the page disagrees, the local decision wins. It is
        // pushed to the page together with the user, and Apply is skipped.
        if (!_settings.IsServer && _consent.IsDecided)
        {
            if (!context.Decided || context.Consent != (int)_consent.Granted)
            {
                await SetConsentAsync(_consent.Granted);
                if (_consent.UserId is { } userId) await SetUserAsync(userId);
                return;
            }
        }
        Apply(context);
    }

    /// <summary>
    /// A decided page consent replaces local consent. If neither side is decided, the granted set
    /// is narrowed by AND: local 0b111 and page 0b101 give 0b101, still undecided. Subscribers are
    /// notified last.
    /// </summary>
    internal void Apply(BelemetryJsContext context)
    {
        Context = context;
        PageConsent.Update(context.Consent);
        if (!_settings.IsServer)
        {
            if (context.Decided)
                _consent.Update((BelemetryFeatures)context.Consent, decided: true);
            else if (!_consent.IsDecided)
                _consent.Update(_consent.Granted & (BelemetryFeatures)context.Consent, decided: false);
            _consent.SetContext(context.SessionId, context.PseudoId, context.UserId);
        }
        ContextChanged?.Invoke(context);
    }

    public async ValueTask<BelemetryJsContext?> GetContextAsync()
    {
        if (_module is null) return null;
        try
        {
            // An unavailable runtime or unreadable JSON yields null instead of an exception.
            var json = await _module.InvokeAsync<JsonElement>("getContext");
            return JsonSerializer.Deserialize(json, BelemetryJsonContext.Default.BelemetryJsContext);
        }
        catch (Exception ex) when (IsUnavailable(ex) || ex is JsonException) { return null; }
    }

    public ValueTask SetConsentAsync(BelemetryFeatures features)
        => InvokeAsync("setConsent", (int)features);

    public ValueTask SetUserAsync(string? userId)
        => InvokeAsync("setUser", userId);

    public async ValueTask<JsonElement?> GetDiagnosticsAsync(CancellationToken cancellationToken)
    {
        if (!await StartAsync() || _module is null) return null;
        try
        {
            // On the server, diagnostics arrive as a stream capped at 4194304 bytes and parsed to
            // depth 16. The root is cloned because the document is disposed when the scope ends.
            // Failures listed in the catch filter turn into null.
            if (_settings.IsServer)
            {
                await using var stream = await _module.InvokeAsync<IJSStreamReference?>(
                    "getDiagnosticsStream", cancellationToken);
                if (stream is null) return null;
                await using var source = await stream.OpenReadStreamAsync(4194304, cancellationToken);
                using var document = await JsonDocument.ParseAsync(source, new JsonDocumentOptions
                {
                    MaxDepth = 16
                }, cancellationToken);
                return document.RootElement.Clone();
            }

            var json = await _module.InvokeAsync<JsonElement>("getDiagnostics", cancellationToken);
            // In the browser, the element comes back directly, and anything that is not a JSON
            // object counts as no diagnostics.
            return json.ValueKind == JsonValueKind.Object ? json : null;
        }
        catch (Exception ex) when (IsUnavailable(ex) || ex is JsonException or IOException or ArgumentOutOfRangeException)
        { return null; }
    }

    public async ValueTask<bool> DownloadAsync(string fileName, byte[] bytes, CancellationToken cancellationToken)
    {
        if (!SavesDownloads || !await StartAsync() || _module is null) return false;
        try
        {
            if (_settings.IsServer)
            {
                // On the server, the bytes go through a read-only stream reference; the browser
                // receives the array itself.
                using var reference = new DotNetStreamReference(new MemoryStream(bytes, writable: false));
                await _module.InvokeVoidAsync("downloadFile", cancellationToken, fileName, reference);
            }
            else await _module.InvokeVoidAsync("downloadFile", cancellationToken, fileName, bytes);
            return true;
        }
        catch (Exception ex) when (IsUnavailable(ex)) { return false; }
    }

    private bool SavesDownloads => true;

    /// <summary>
    /// A non-object is ignored, and a property that is not a string reads as null. A 300-character
    /// type is cut to its first 256 characters; a message is cut to 1024.
    /// </summary>
    internal void OnDiagnosticTrigger(JsonElement error)
    {
        if (error.ValueKind != JsonValueKind.Object) return;
        string? Read(string name) => error.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var type = Read("type");
        var message = Read("message");
        try
        {
            DiagnosticTriggered?.Invoke(
                type is { Length: > 256 } ? type[..256] : type!,
                message is { Length: > 1024 } ? message[..1024] : message!);
        }
        catch { } // an observer's fault never reaches the browser's JS call
    }

    private async ValueTask SendRequestsAsync(IReadOnlyList<BelemetryHttpRequest> requests)
    {
        // The list copy matches the List type info that the serializer context provides.
        var payload = JsonSerializer.SerializeToElement(requests.ToList(), BelemetryJsonContext.Default.ListBelemetryHttpRequest);
        await InvokeAsync("sendRequests", payload);
    }

    /// <summary>
    /// A failed start, or an unavailable runtime during the call, turns the invocation into a
    /// silent no-op.
    /// </summary>
    private async ValueTask InvokeAsync(string identifier, params object?[] args)
    {
        if (!await StartAsync() || _module is null) return;
        try { await _module.InvokeVoidAsync(identifier, args); }
        catch (Exception ex) when (IsUnavailable(ex)) { }
    }

    internal Task RelayAsync(JsonElement payload)
    {
        // Only a Relay pipeline consumes bridged browser telemetry.
        if (_settings.BrowserTransport != BelemetryBrowserTransport.Relay) return Task.CompletedTask;
        try
        {
            // A JSON null payload deserializes to null and is skipped. A malformed batch is logged
            // rather than thrown, so the JS caller's promise still completes.
            var batch = payload.Deserialize(BelemetryJsonContext.Default.BelemetryRelayBatch);
            if (batch is not null) _pipeline.Relay(batch, _relaySource);
        }
        catch (JsonException ex)
        {
            _pipeline.LogDiagnostic(ex, "A relayed browser batch could not be read.");
        }
        return Task.CompletedTask;
    }

    internal JsonElement DrainForUnload()
    {
        // When unload draining is not offered, an empty list is serialized, so JS always receives
        // an array.
        var drained = UnloadDrain ? _pipeline.DrainForUnload() : new List<BelemetryHttpRequest>();
        return JsonSerializer.SerializeToElement(drained, BelemetryJsonContext.Default.ListBelemetryHttpRequest);
    }

    /// <summary>
    /// These failures are expected when the runtime is gone, the call is cancelled or JS throws;
    /// any other exception propagates. TaskCanceledException already derives from
    /// OperationCanceledException.
    /// </summary>
    private static bool IsUnavailable(Exception ex)
        => ex is InvalidOperationException
            or JSDisconnectedException or TaskCanceledException or OperationCanceledException or JSException;

    public async ValueTask DisposeAsync()
    {
        // The flag is set first so a concurrent StartAsync abandons its work after its next await.
        _disposed = true;
        // Delegate equality compares target and method, so the registry is cleared only if it
        // still holds this instance's handler.
        if (!_settings.IsServer && _registry.SendRequests == (Func<IReadOnlyList<BelemetryHttpRequest>, ValueTask>)SendRequestsAsync)
        {
            _registry.SendRequests = null;
            _registry.SetConsent = null;
            _registry.SetUser = null;
        }
        // Fields are cleared before the awaited release, so later calls find no module.
        var module = _module;
        var callbacks = _callbacks;
        _module = null;
        _callbacks = null;
        if (module is not null) await ReleaseAsync(module, callbacks, _attachment);
    }

    private static async ValueTask ReleaseAsync(
        IJSObjectReference module, DotNetObjectReference<BelemetryJsCallbacks>? callbacks, int attachment)
    {
        // Detach runs only for a nonzero handle, and the callbacks are disposed only after it, so
        // JS stops calling them before the reference goes away.
        try { if (attachment != 0) await module.InvokeVoidAsync("detachDotNet", attachment); }
        catch (Exception ex) when (IsUnavailable(ex)) { }
        callbacks?.Dispose();
        try { await module.DisposeAsync(); }
        catch (Exception ex) when (IsUnavailable(ex)) { }
    }
}
