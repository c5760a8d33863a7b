/*
 * Names the hosting model; Auto is the zero value, so it is the default.
 */
namespace Bit.Belemetry;

public enum BelemetryHostKind
{
    Auto,
    WebAssembly,
    Server,
    Hybrid
}
