/*
 * Marks whether an issue finding was observed, inferred, or supplied by the user.
 */
namespace Bit.Belemetry;

public enum BelemetryIssueFindingKind
{
    Observed,
    Inferred,
    UserProvided
}
