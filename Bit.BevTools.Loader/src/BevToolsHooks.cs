using System;
using System.Threading;

namespace Bit.BevTools;

/// <summary>
/// Statically reachable channels into the host: the HTTP recorder, and whether the current async
/// flow is this host's own work.
/// </summary>
internal static class BevToolsHooks
{
    private static IBevToolsHttpRecorder? _http;

    /// <summary>
    /// The recorder HTTP sends are reported to.
    /// </summary>
    public static IBevToolsHttpRecorder? Http
    {
        get => Volatile.Read(ref _http);
        set
        {
            // Written with a volatile write, so a thread reading the recorder later sees the one
            // set last.
            Volatile.Write(ref _http, value);
        }
    }

    /// <summary>
    /// True while this host's own machinery is running work. Work under this flag is excluded from
    /// capture.
    /// </summary>
    public static bool IsOwnWork
    {
        get
        {
            // `AsyncLocal` follows the async flow: awaited work started inside `BeginOwnWork`
            // keeps the flag, and other flows never see it.
            return OwnWork.Value;
        }
    }

    /// <summary>
    /// Marks the calling async flow as this host's own work until the returned scope is disposed.
    /// Nested scopes restore the previous value.
    /// </summary>
    public static IDisposable BeginOwnWork()
    {
        var previous = OwnWork.Value;
        OwnWork.Value = true;
        return new OwnWorkScope(previous);
    }

    /// <summary>
    /// The name of the HTTP client pipeline BevTools sends its own requests on.
    /// </summary>
    public const string BevToolsHttpMessageHandlerBuilder = "Bit.BevTools";

    /// <summary>
    /// Adds the loader's hook to the pipeline of BevTools' own client, so what it sends runs as
    /// BevTools' own work and is not recorded as the app's.
    /// </summary>
    public static void AddLoaderToBevToolsHttpMessageHandler(Microsoft.Extensions.Http.HttpMessageHandlerBuilder builder)
        => builder.AdditionalHandlers.Insert(0, new BevToolsHttpHookFilter.RecordHook());

    private static readonly AsyncLocal<bool> OwnWork = new();

    private sealed class OwnWorkScope(
        bool previous
    ) : IDisposable
    {
        public void Dispose()
        {
            // Restores the value from before, so a nested scope ending does not clear an outer
            // scope's flag.
            OwnWork.Value = previous;
        }
    }
}
