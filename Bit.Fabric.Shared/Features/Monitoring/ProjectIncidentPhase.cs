/*
 * Phases an incident update can be in, Investigating to Resolved.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectIncidentPhase
{
    Investigating,
    Identified,
    Monitoring,
    Resolved,
}
