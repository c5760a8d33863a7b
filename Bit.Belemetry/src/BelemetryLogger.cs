using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry;

/// <summary>
/// The structured-logger counterpart to the other Belemetry diagnostics surfaces. Every logger returned by
/// <see cref="BelemetryLoggerProvider"/> is built over this type.
///
/// It keeps the two outputs independent: <see cref="Exports"/> decides whether a record is carried off-device,
/// while the pipeline's <c>Diagnostics.WantsLog</c> decides whether it is buffered for the diagnostics snapshot.
/// </summary>
internal sealed class BelemetryLogger : ILogger
{
    private readonly BelemetryLoggerProvider _provider;
    private readonly BelemetryPipeline _pipeline;
    private readonly BelemetryScope _scope;
    /// <summary>
    /// Decided once per category. The prefix match is ordinal and therefore case-sensitive.
    /// </summary>
    private readonly bool _excluded;
    /// <summary>
    /// Copied once, and the provider caches loggers per category. A later change to MinimumLevel
    /// does not affect existing loggers.
    /// </summary>
    private readonly LogLevel _minimumLevel;
    private readonly BelemetryLoggingOptions _options;

    public BelemetryLogger(string category, BelemetryLoggerProvider provider, BelemetryPipeline pipeline)
    {
        _provider = provider;
        _pipeline = pipeline;
        _scope = new BelemetryScope(category, null);
        _options = pipeline.Settings.Options.Logs;
        _minimumLevel = _options.MinimumLevel;

        // Our own logging and the excluded categories must never reach the exported stream,
        // or installing Belemetry generates its own upload traffic.
        _excluded = string.Equals(category, "Bit.Belemetry", StringComparison.Ordinal) ||
                    _options.ExcludedCategories.Any(prefix => category.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns null when no scope provider has been set.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _provider.ScopeProvider?.Push(state);

    public bool IsEnabled(LogLevel logLevel)
    {
        if (logLevel == LogLevel.None || _excluded)
        {
            return false;
        }

        // Enabled when either output wants the record, so diagnostics-only records are still
        // built.
        return Exports(logLevel) || _pipeline.Diagnostics.WantsLog(logLevel);
    }

    /// <summary>Whether a record at this level may be carried off-device.</summary>
    private bool Exports(LogLevel logLevel) => logLevel >= _minimumLevel && _pipeline.IsCollecting &&
        _pipeline.CanRecord(logLevel >= LogLevel.Warning ? BelemetryFeatures.Errors : BelemetryFeatures.Logs);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string>? formatter)
    {
        if (!IsEnabled(logLevel) || BelemetrySuppression.IsActive)
        {
            return; // never let our own import/export or diagnostics code feed the log stream back in
        }

        try
        {
            var now = BelemetryTime.NowUnixNano();

            var record = new BelemetryLogRecord
            {
                TimeUnixNano = now,
                ObservedTimeUnixNano = now,
                Severity = ToSeverity(logLevel),
                SeverityText = logLevel.ToString(),
                Scope = _scope,

                // Warnings, errors and any record carrying an exception are reported under the errors feature.
                Feature = logLevel >= LogLevel.Warning || exception != null ? BelemetryFeatures.Errors : BelemetryFeatures.Logs,
            };

            // The formatter receives the exception too, so it may include it in the body.
            record.Body = formatter != null ? formatter(state, exception) : state?.ToString();

            // Template-based log calls pass their arguments as pairs, with the raw template stored
            // under "{OriginalFormat}".
            if (state is IReadOnlyList<KeyValuePair<string, object?>> pairs)
            {
                string? template = null;
                var bodyHidden = false;
                var bodyIsUserId = false;

                foreach (var (key, value) in pairs)
                {
                    if (key == "{OriginalFormat}")
                    {
                        template = value as string;
                        record.MessageTemplate = template;
                        if (_options.IncludeMessageTemplate)
                        {
                            record.Attributes.Set("log.record.template", value);
                        }
                        continue;
                    }

                    // A hidden key only counts when it carries a value. A null value cannot leak
                    // into the formatted message.
                    bodyHidden |= value != null && _pipeline.HidesValue(key);
                    bodyIsUserId |= value != null && BelemetryPipeline.IsUserId(key);
                    record.Attributes.Set(key, value);
                }

                if (bodyHidden && template != null)
                {
                    record.Body = template;    // keep hidden values out of the formatted message
                }
                else if (bodyIsUserId)
                {
                    // Set only when a user id is present and no hidden value forced the body back
                    // to the template.
                    record.BodyTemplate = template;
                }
            }

            // Id 0 is the default event id, so it carries no information and is omitted.
            if (eventId.Id != 0)
            {
                record.Attributes.Set("log.event.id", eventId.Id);
            }

            if (!string.IsNullOrEmpty(eventId.Name))
            {
                record.Attributes.Set("log.event.name", eventId.Name);
            }

            if (exception != null)
            {
                record.SetException(exception);
            }

            if (_options.IncludeScopes)
            {
                var scopeProvider = _provider.ScopeProvider;
                // The static lambda takes the record as its state argument instead of capturing
                // it.
                scopeProvider?.ForEachScope(static (scope, target) =>
                {
                    // Dictionary scopes keep their structured values instead of being flattened to text.
                    if (scope is IEnumerable<KeyValuePair<string, object?>> values)
                    {
                        foreach (var (key, value) in values)
                        {
                            if (key != "{OriginalFormat}")
                            {
                                // SetIfAbsent keeps the record's own attributes ahead of any scope
                                // value with the same key.
                                target.Attributes.SetIfAbsent(key, value);
                            }
                        }
                    }
                }, record);
            }

            var activity = Activity.Current;
            // Only W3C ids have trace and span ids in hex form, so hierarchical ids are skipped.
            if (activity is { IdFormat: ActivityIdFormat.W3C })
            {
                record.TraceId = activity.TraceId.ToHexString();
                record.SpanId = activity.SpanId.ToHexString();
                record.Flags = (int)activity.ActivityTraceFlags;
            }

            // The export decision travels with the record, so a record wanted only by diagnostics
            // stays local.
            _pipeline.Enqueue(record, resource: null, relayed: false, export: Exports(logLevel));
        }
        catch
        {
            // Never let telemetry break the app.
        }
    }

    /// <summary>
    /// Trace maps to null because it is the lowest level and sets no threshold. None maps to Off.
    /// </summary>
    internal static BelemetrySeverity? ToMinimumSeverity(LogLevel? level) => level switch
    {
        null => null,
        LogLevel.Trace => null,
        LogLevel.None => BelemetrySeverity.Off,
        LogLevel.Critical => BelemetrySeverity.Fatal,
        _ => ToSeverity(level.Value),
    };

    /// <summary>
    /// Any level not listed, including None, becomes Unspecified.
    /// </summary>
    internal static BelemetrySeverity ToSeverity(LogLevel level) => level switch
    {
        LogLevel.Trace => BelemetrySeverity.Trace,
        LogLevel.Debug => BelemetrySeverity.Debug,
        LogLevel.Information => BelemetrySeverity.Info,
        LogLevel.Warning => BelemetrySeverity.Warn,
        LogLevel.Error => BelemetrySeverity.Error,
        LogLevel.Critical => BelemetrySeverity.Fatal,
        _ => BelemetrySeverity.Unspecified,
    };
}
