/*
 * A try-pattern hook that may yield a replacement for the value found at a given path.
 */
namespace Bit.Belemetry;

public interface IBelemetryDiagnosticSanitizer
{
    bool TrySanitize(string path, object value, out object sanitized);
}
