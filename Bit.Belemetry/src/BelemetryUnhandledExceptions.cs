using System.Diagnostics;

namespace Bit.Belemetry;

/*
 * BelemetryUnhandledExceptions - records unhandled AppDomain exceptions and unobserved task exceptions as
 * "exception" log records of the errors feature:
 *   - UnhandledExceptionEventArgs.ExceptionObject may be something other than an Exception; only Exception
 *     instances are recorded.
 *   - The same exception instance reported twice in a row is recorded once (reference-equality dedup).
 *   - When the exception terminates the process, the pipeline's exit hold is taken and pending records are
 *     persisted before the handler returns.
 *   - An unobserved task exception is flattened; a single inner exception is recorded on its own.
 *   - Recording is best effort and never throws back into the crash path.
 */
internal sealed class BelemetryUnhandledExceptions : IDisposable
{
    /// <summary>
    /// The pipeline is shared; this class only enqueues into it and holds its exit hold while a
    /// terminating crash is handled.
    /// </summary>
    private readonly BelemetryPipeline _pipeline;
    private int _subscribed;
    private int _disposed;
    private Exception? _lastUnhandled; // reference-equality dedup

    private static readonly BelemetryScope _scope = new("Bit.Belemetry.UnhandledExceptions", BelemetrySettings.SdkVersion);

    public BelemetryUnhandledExceptions(BelemetryPipeline pipeline)
    {
        _pipeline = pipeline;
    }

    public void Subscribe()
    {
        // The exchange makes a second Subscribe a no-op, so each handler is attached at most once;
        // after Dispose nothing is attached again.
        if (Volatile.Read(ref _disposed) == 1 || Interlocked.Exchange(ref _subscribed, 1) == 1)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    public static bool AppliesTo(BelemetrySettings settings, bool diagnostics)
    {
        // All three must hold: the option is on, the errors feature is configured, and either
        // there is a .NET exporter to feed or diagnostics capture is on.
        return settings.Options.Errors.CaptureUnhandledExceptions
            && (settings.ConfiguredFeatures & BelemetryFeatures.Errors) != 0
            && ((settings.CollectDotnet && settings.HasExporters) || diagnostics);
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may be a non-Exception thrown from other code; such objects are dropped
        // silently.
        if (e.ExceptionObject is Exception exception)
        {
            OnUnhandled(exception, e.IsTerminating);
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        OnUnobserved(e.Exception);
    }

    internal void OnUnhandled(Exception exception, bool terminating)
    {
        if (Volatile.Read(ref _disposed) == 1)
        {
            return;
        }

        // The hold is taken before anything else so the pipeline cannot finish shutting down while
        // this record is still being written.
        if (terminating)
        {
            _pipeline.BeginExitHold();
        }

        try
        {
            // The exchange both stores and compares, so when two threads report the same instance
            // only one records it; a different exception in between clears the dedup.
            if (Interlocked.Exchange(ref _lastUnhandled, exception) != exception)
            {
                Record(exception, terminating ? BelemetrySeverity.Fatal : BelemetrySeverity.Error,
                    terminating ? "Critical" : "Error",
                    terminating ? "An unhandled exception ended the process." : "An unhandled exception was thrown.");
            }

            // Persisting runs even for a deduplicated exception, so records already queued still
            // reach storage before the process ends.
            if (terminating)
            {
                _pipeline.PersistForExit();
            }
        }
        catch
        {
            // Best effort only - a crash path must never mask or replace the original exception with its own.
        }
        finally
        {
            // Released in finally so a failing Record or PersistForExit cannot leave the hold
            // taken forever.
            if (terminating)
            {
                _pipeline.EndExitHold();
            }
        }
    }

    internal void OnUnobserved(AggregateException exception)
    {
        if (Volatile.Read(ref _disposed) == 1)
        {
            return;
        }

        // Flatten unwraps nested AggregateExceptions; with exactly one inner error it is recorded
        // directly, so the record carries the real type rather than AggregateException.
        var flattened = exception.Flatten();
        Record(flattened.InnerExceptions.Count == 1 ? flattened.InnerExceptions[0] : flattened,
            BelemetrySeverity.Error, "Error", "A faulted task's exception was never observed.");
    }

    private void Record(Exception exception, BelemetrySeverity severity, string severityText, string body)
    {
        try
        {
            var now = BelemetryTime.NowUnixNano();
            var record = new BelemetryLogRecord
            {
                TimeUnixNano = now,
                ObservedTimeUnixNano = now,
                Severity = severity,
                SeverityText = severityText,
                Body = body,
                EventName = "exception",
                Scope = _scope,
                Feature = BelemetryFeatures.Errors,
            };

            record.SetException(exception);

            // Trace context is copied only for W3C activities; hierarchical ids have no trace and
            // span id in this form.
            if (Activity.Current is { IdFormat: ActivityIdFormat.W3C } activity)
            {
                record.TraceId = activity.TraceId.ToHexString();
                record.SpanId = activity.SpanId.ToHexString();
                record.Flags = (int)activity.ActivityTraceFlags;
            }

            // The record is stored even when not collecting, with the current collecting state
            // passed along for the pipeline to decide.
            _pipeline.Enqueue(record, null, false, _pipeline.IsCollecting);
        }
        catch
        {
            // Recording is best effort - never let it mask or replace the original exception on a crash path.
        }
    }

    public void Dispose()
    {
        // Unsubscribing only when Subscribe actually ran avoids detaching handlers that were never
        // attached; a second Dispose does nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 1 || Volatile.Read(ref _subscribed) == 0)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
    }
}
