namespace Bit.Fabric.Shared.Infrastructure.Services.Contracts;

/// <summary>
/// What the app knows about the current user, device and session, for telemetry.
/// </summary>
public interface ITelemetryContext
{
}
