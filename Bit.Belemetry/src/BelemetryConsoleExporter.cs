/*
 * Formats each span, log record and metric point of a batch as one console line, for only the
 * signals enabled in the options, and buffers everything in one StringBuilder that goes out in a
 * single Console.Write. Every piece of free text, including attribute keys and values, passes
 * through AppendEscaped so that control characters are shown rather than acted on by the terminal.
 * Attributes trail each line as a braced key=value list. Export completes synchronously and always
 * reports success.
 */
using System.Globalization;
using System.Text;

namespace Bit.Belemetry;

/// <summary>
/// Writes a little line per span, log and metric to the console — picked up when
/// <see cref="BelemetryOptions.ConsoleExporter"/> is set.
/// </summary>
internal sealed class BelemetryConsoleExporter(BelemetryConsoleExporterOptions options) : IBelemetryExporter
{
    public string Name => "console";

    public ValueTask<BelemetryExportResult> ExportAsync(
        BelemetryBatch batch, CancellationToken cancellationToken)
    {
        // The whole batch is built first, so each export makes at most one console write.
        StringBuilder text = new();
        string serviceName = batch.Resource.ServiceName;

        // Each signal flag is checked on its own, so a combined setting writes spans, then logs,
        // then metrics.
        if (options.Signals.HasFlag(BelemetrySignals.Traces))
        {
            foreach (BelemetrySpan span in batch.Spans)
            {
                text.Append("[belemetry] span ");
                AppendEscaped(text, serviceName).Append(' ')
                    .Append(span.Kind).Append(' ');
                // The duration keeps at most three decimals in invariant culture: 12.5 ms prints
                // "12.5" and 3 ms prints "3".
                AppendEscaped(text, span.Name)
                    .Append(" (").Append(span.Duration.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture)).Append(" ms)")
                    .Append(" trace=").Append(span.TraceId)
                    .Append(" span=").Append(span.SpanId);
                // The status message is written only for error spans, and a null message leaves
                // just " ERROR ".
                if (span.Status == BelemetryStatusCode.Error)
                {
                    AppendEscaped(text.Append(" ERROR "), span.StatusMessage);
                }
                AppendAttributes(text, span.Attributes);
                text.AppendLine();
            }
        }

        if (options.Signals.HasFlag(BelemetrySignals.Logs))
        {
            foreach (BelemetryLogRecord record in batch.Logs)
            {
                text.Append("[belemetry] log ");
                AppendEscaped(text, serviceName).Append(' ');
                // The record's own severity text wins, and the enum name is the fallback.
                AppendEscaped(text, record.SeverityText ?? record.Severity.ToString()).Append(' ');
                // A named event shows as "<name> " before the body, and a null body adds nothing
                // after it.
                if (record.EventName is not null)
                {
                    AppendEscaped(text.Append('<'), record.EventName).Append("> ");
                }
                AppendEscaped(text, record.Body);
                AppendAttributes(text, record.Attributes);
                text.AppendLine();
            }
        }

        if (options.Signals.HasFlag(BelemetrySignals.Metrics))
        {
            foreach (BelemetryMetric metric in batch.Metrics)
            {
                // A metric produces one line per point, each with that point's own attributes.
                foreach (BelemetryMetricPoint point in metric.Points)
                {
                    text.Append("[belemetry] metric ");
                    AppendEscaped(text, serviceName).Append(' ');
                    AppendEscaped(text, metric.Name).Append(' ');
                    // A histogram prints its count, sum, min and max. Any other type prints the
                    // integer or double value in invariant culture, depending on IsInteger.
                    text.Append(metric.Type == BelemetryMetricType.Histogram
                        ? $"count={point.Count} sum={point.Sum} min={point.Min} max={point.Max}"
                        : point.IsInteger
                            ? point.LongValue.ToString(CultureInfo.InvariantCulture)
                            : point.Value.ToString(CultureInfo.InvariantCulture));
                    if (metric.Unit is { Length: > 0 })
                    {
                        AppendEscaped(text.Append(' '), metric.Unit);
                    }
                    AppendAttributes(text, point.Attributes);
                    text.AppendLine();
                }
            }
        }

        // An empty batch, or one whose signals are all switched off, writes nothing.
        if (text.Length > 0)
        {
            Console.Write(text.ToString());
        }
        // Success is returned even when nothing was written, so the exporter set counts the batch
        // as delivered.
        return ValueTask.FromResult(BelemetryExportResult.Success);
    }

    private static void AppendAttributes(StringBuilder text, BelemetryAttributes attributes)
    {
        // Empty attributes add no braces at all.
        if (attributes.Count == 0) return;

        text.Append(" {");
        bool first = true;
        // Attributes a=1 and b=x append " {a=1, b=x}", with the separator written before every
        // entry except the first.
        foreach ((string key, object? value) in attributes)
        {
            if (!first) text.Append(", ");
            AppendEscaped(text, key).Append('=');
            AppendEscaped(text, BelemetryAttributes.ToInvariantString(value));
            first = false;
        }
        text.Append('}');
    }

    // Telemetry is full of attacker-influenced text — an exception message, a log body, an
    // attribute value — and a console is an ANSI terminal: a raw control byte (ESC in
    // particular) lets whoever produced the text rewrite the operator's screen, erase the
    // evidence line itself, or plant a fake one above it. Line breaks become \n and \r, and every
    // other control character but tab becomes a visible \uXXXX instead of a literal.
    private static StringBuilder AppendEscaped(StringBuilder text, string? value)
    {
        // Null appends nothing, and the builder is returned so that calls can chain.
        if (value is null) return text;

        foreach (char character in value)
        {
            switch (character)
            {
                case '\n':
                    text.Append("\\n");
                    break;

                case '\r':
                    text.Append("\\r");
                    break;

                default:
                    // Tab is the only control character kept literal.
                    if (character is '\t')
                    {
                        text.Append(character);
                        break;
                    }
                    if (char.IsControl(character)
                        || character is '\u2028' or '\u2029')
                    {
                        text.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        break;
                    }

                    text.Append(character);
                    break;
            }
        }
        return text;
    }
}
