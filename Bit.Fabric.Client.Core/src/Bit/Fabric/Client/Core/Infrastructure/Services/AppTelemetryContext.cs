/*
 * Gives the tags for this session's telemetry. The session id is fixed when the object is created;
 * the user, user session and time zone are set from outside. Culture and platform are read again
 * on each get.
 */
using System.Globalization;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// What the telemetry of this session is tagged with.
/// </summary>
public class AppTelemetryContext : ITelemetryContext
{
    public Guid AppSessionId { get; } = Guid.NewGuid();

    public Guid? UserId { get; set; }

    public Guid? UserSessionId { get; set; }

    public string? Culture => CultureInfo.CurrentUICulture.Name;

    /// <summary>
    /// The hybrid check comes first; a host that is neither hybrid nor browser reads "Server".
    /// </summary>
    public string Platform => AppPlatform.IsBlazorHybrid ? "Hybrid" : AppPlatform.IsBrowser ? "Browser" : "Server";

    public string? TimeZone { get; set; }
}
