/*
 * Bundles Sentry exporter options and a DSN into one record value.
 */
namespace Bit.Belemetry;

internal sealed record BelemetrySentryExporterSettings(
    BelemetrySentryExporterOptions Options,
    BelemetrySentryDsn Dsn);
