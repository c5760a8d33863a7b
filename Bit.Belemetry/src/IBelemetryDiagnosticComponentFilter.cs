/*
 * A predicate that decides from a component type name whether that component is excluded.
 */
namespace Bit.Belemetry;

public interface IBelemetryDiagnosticComponentFilter
{
    bool IsExcluded(string componentType);
}
