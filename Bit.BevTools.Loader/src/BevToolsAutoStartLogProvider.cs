using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Bit.BevTools;

// The capture side: the logger provider the host's own logger factory owns, and the logger each of
// its `CreateLogger` calls returns.
//
// They are one class because a logger needs its provider — to find the circuit's buffer and decide
// whether appetite allows reading — and the provider makes few loggers while the logger is made once
// for every category the host has.
[ProviderAlias("BevTools")]
internal sealed class BevToolsAutoStartLogProvider : ILoggerProvider, ISupportExternalScope
{
    // Thread-bound is right here, unlike for the captures below: this flag says "the code on this
    // thread is reading a value for this capture's buffer", and a value can only be read by the
    // thread doing that, for the duration of one `Log` call that ends before the thread logs again.
    //
    // What it guards is a value whose `ToString` kicks a render of the very component being
    // captured, whose logging lands in the same buffer as the nested entries.
    [ThreadStatic]
    private static bool _capturing;

    private IExternalScopeProvider? _scopes;

    public BevToolsAutoStartLogProvider(BevToolsAutoStartLogs logs) => Logs = logs;

    internal BevToolsAutoStartLogs Logs
    {
        get;
    }

    // The factory hands its own scope provider to every provider that takes one before any logger is
    // made from it.
    public void SetScopeProvider(
        IExternalScopeProvider scopeProvider
    )
    {
        _scopes = scopeProvider;
    }

    public ILogger CreateLogger(
        string categoryName
    )
    {
        // Loggers for this host's own category get the null logger, so what this host logs about
        // itself never lands in a capture buffer.
        return categoryName == "Bit.BevTools"
            ? NullLogger.Instance
            : new CaptureLogger(this, categoryName);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Keeps the result within `max` characters by replacing the last kept one with an ellipsis:
    /// with `max` 5, "abcdefgh" becomes "abcd…". `max` must be at least 1.
    /// </summary>
    internal static string Clip(
        string text,
        int max
    ) => text.Length <= max ? text : text[..(max - 1)] + "…";

    private sealed class CaptureLogger(
                                       BevToolsAutoStartLogProvider provider,
                                       string category
    ) : ILogger
    {
        public IDisposable? BeginScope<TState>(
            TState state
        ) where TState : notnull
        {
            // `null` when the factory has no scope provider, which `ILogger` expects instead of an
            // empty scope.
            return provider._scopes?.Push(state)!;
        }

        public bool IsEnabled(
            LogLevel logLevel
        )
        {
            // `None` means "write nothing" to the factory's filter.
            return logLevel != LogLevel.None
                && logLevel >= provider.Logs.Context.Options.MinimumLogLevel
                // This is what keeps this logger off general traffic: `true` exactly while a capture
                // is open on this dispatcher.
                && provider.Logs.IsCapturing;
        }

        public void Log<TState>(
                                LogLevel logLevel,
                                EventId eventId,
                                TState state,
                                Exception? exception,
                                Func<TState, Exception?, string> formatter
        )
        {
            // `_capturing` is per thread, so an entry logged on another thread while a value is
            // read here is still recorded.
            if (_capturing)
            {
                // The render a value's `ToString` just kicked logs while that value is being read.
                // Recording them would nest every entry of one render under another.
                return;
            }

            // Only `IsEnabled` reads the minimum level, and that is also what keeps this logger
            // off general traffic.
            if (!IsEnabled(logLevel))
            {
                // Ahead of reading this capture's buffer, which is what `IsEnabled` does for us.
                return;
            }

            if (BevToolsHooks.IsOwnWork)
            {
                // Work this host runs itself is not the app's to report.
                return;
            }

            // `null` when no capture is open for this dispatcher or its buffer was already taken,
            // so the entry is dropped rather than kept elsewhere.
            var buffer = provider.Logs.Current();
            if (buffer == null)
            {
                return;
            }

            // Set only around the capture, so a value whose `ToString` logs cannot nest entries
            // into this one; `finally` clears it even when capture throws.
            _capturing = true;
            try
            {
                buffer.Add(Capture(logLevel, eventId, state, exception, formatter));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // This runs inside the host's own `ILogger.Log` for every component on this
                // dispatcher. A snapshot that will not finish costs that snapshot, not the component
                // that logged.
            }
            finally
            {
                _capturing = false;
            }
        }

        private BevToolsAutoStartLogEntry Capture<TState>(
                                                          LogLevel logLevel,
                                                          EventId eventId,
                                                          TState state,
                                                          Exception? exception,
                                                          Func<TState, Exception?, string> formatter
        )
        {
            // Read once, so the values, the formatted text, the scopes and the exception of one
            // entry all agree on whether values were read.
            var read = provider.Logs.ReadsValues;

            // `IReadOnlyList<KeyValuePair<string,object?>>` is the shape almost every logging call
            // passes, including everything `LoggerMessage.Define` produces. Kept as the pairs the
            // logger handed over rather than copied into a dictionary.
            string? template = null;
            List<BevToolsAutoStartLogValue>? values = null;
            var truncated = false;

            if (state is IReadOnlyList<KeyValuePair<string, object?>> pairs)
            {
                // At most 128 pairs are walked; with 200 pairs the last 72 are left out and
                // `truncated` is set.
                var count = Math.Min(pairs.Count, 128);

                for (var i = 0; i < count; i++)
                {
                    var (key, value) = pairs[i];
                    if (key == "{OriginalFormat}")
                    {
                        // The template is kept even when values are not read.
                        template = value as string;
                    }
                    else
                    {
                        (values ??= []).Add(
                            read
                            ? BevToolsAutoStartLogValue.Capture(key, value)
                            : BevToolsAutoStartLogValue.Unread(key, value));
                    }
                }

                if (pairs.Count > count)
                {
                    // `last` is the original format by contract, so it is found even though only the
                    // first 128 of the pairs were kept.
                    truncated = true;
                    // With more pairs than were walked, the original format was never reached in
                    // the loop, so it is looked up at the end.
                    var last = pairs[^1];
                    if (last.Key == "{OriginalFormat}" && last.Value is string t)
                    {
                        template = t;
                    }
                }
            }

            var activity = Activity.Current;
            // Trace and span ids are kept only for W3C ids, since only those have the hex trace
            // and span ids read here.
            var haveTrace = activity is { IdFormat: ActivityIdFormat.W3C };

            return new BevToolsAutoStartLogEntry
            {
                At = DateTimeOffset.UtcNow,
                Level = logLevel,
                Category = category,
                EventId = eventId.Id,
                EventName = eventId.Name,
                ValuesRead = read,
                Formatted = read
                    ? Clip(Safe(() => formatter(state, exception)), 8000)
                    : null,
                Template = template == null ? null : Clip(template, 8000),
                Values = values ?? [],
                ValuesTruncated = truncated,
                Scopes = ReadScopes(read),
                ExceptionType = exception?.GetType().FullName,
                ExceptionMessages = exception == null ? null : ReadException(exception, read),
                TraceId = haveTrace ? activity!.TraceId.ToHexString() : null,
                SpanId = haveTrace ? activity!.SpanId.ToHexString() : null
            };
        }

        // At most 8 scopes, walked through `IExternalScopeProvider.ForEachScope` with a state tuple
        // rather than a closure over the list.
        private List<BevToolsAutoStartLogScope> ReadScopes(
            bool read
        )
        {
            List<BevToolsAutoStartLogScope> result = [];
            provider._scopes?.ForEachScope<(List<BevToolsAutoStartLogScope> Into, bool Read)>(
                static (scope, state) =>
                {
                    var (into, read) = state;
                    // Scopes past the eighth are skipped, not stopped at, since `ForEachScope`
                    // offers no way to end the walk early.
                    if (scope == null || into.Count >= 8)
                    {
                        return;
                    }

                    // The shape structured scopes use: a sequence of pairs, kept as pairs rather than
                    // as a rendered sentence.
                    if (scope is IEnumerable<KeyValuePair<string, object?>> pairs)
                    {
                        List<BevToolsAutoStartLogValue> values = [];
                        foreach (var (key, value) in
                                 pairs.Take(20))
                        {
                            values.Add(read
                                ? BevToolsAutoStartLogValue.Capture(key, value)
                                : BevToolsAutoStartLogValue.Unread(key, value));
                        }

                        into.Add(new BevToolsAutoStartLogScope { Pairs = values, Type = scope.GetType() });
                        return;
                    }

                    into.Add(new BevToolsAutoStartLogScope
                    {
                        Text = read
                            ? Clip(scope as string ?? BevToolsAutoStartLogValue.SafeToString(scope), 600)
                            : null,
                        Type = scope.GetType()
                    });
                },
                (result, read));
            return result;
        }

        // Outermost first, then up to five inner exceptions with their types.
        private static List<(string? Type, string? Message)> ReadException(
            Exception exception,
            bool read
        )
        {
            List<(string? Type, string? Message)> chain =
            [
                (Type: null, Message: read ? Clip(exception.Message, 8000) : null)
            ];

            var inner = exception.InnerException;

            // Only the first five inner exceptions are kept, which also bounds the walk when the
            // chain is very long.
            for (var depth = 0; inner != null && depth < 5; depth++, inner = inner.InnerException)
            {
                chain.Add((inner.GetType().FullName, read
                    ? Clip(inner.Message, 8000)
                    : null));
            }

            return chain;
        }

        // A formatter that throws leaves a placeholder in the captured entry rather than this
        // callback's exception.
        private static string Safe(
            Func<string> read
        )
        {
            try
            {
                // A formatter that returns `null` is kept as an empty string.
                return read() ?? "";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return $"«{ex.GetType().Name} while formatting»";
            }
        }
    }
}
