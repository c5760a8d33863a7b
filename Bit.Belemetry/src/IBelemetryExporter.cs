/*
 * The public export contract: a named exporter sends one batch and reports Success or Failure.
 */
namespace Bit.Belemetry;

public interface IBelemetryExporter
{
    string Name { get; }

    ValueTask<BelemetryExportResult> ExportAsync(BelemetryBatch batch, CancellationToken cancellationToken);
}
