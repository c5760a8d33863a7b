/*
 * Tags a diagnostic record with the runtime layer or component that produced it.
 */
namespace Bit.Belemetry;

public enum BelemetryDiagnosticSource
{
    Dotnet,
    Framework,
    Browser,
    Application,
    Belemetry
}
