/*
 * A two-state result that IBelemetryExporter.ExportAsync returns for one batch.
 */
namespace Bit.Belemetry;

public enum BelemetryExportResult
{
    Success,
    Failure
}
