/*
 * A strategy that maps one diagnostic exception to a classification result.
 */
namespace Bit.Belemetry;

public interface IBelemetryExceptionClassifier
{
    BelemetryExceptionClassification Classify(BelemetryDiagnosticException exception);
}
