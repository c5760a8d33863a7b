using System.Security.Cryptography;
using System.Text;
using Bit.Fabric.Shared.Features.Attachments;
using Bit.Fabric.Shared.Features.Diagnostic;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Features.PushNotification;
using Bit.Fabric.Shared.Features.Tenants.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server;

/// <summary>
/// The one user sign-in knows (TestUser in configuration). Its id is made from the user name, so
/// it stays the same across restarts.
/// </summary>
public sealed record TestUser(Guid Id, string UserName, string? Email, string Password, string? FullName)
{
    public static TestUser From(IConfiguration configuration)
    {
        var userName = configuration["TestUser:UserName"] ?? "test@example.com";
        return new(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(userName))), userName,
            configuration["TestUser:Email"] ?? (userName.Contains('@') ? userName : null),
            configuration["TestUser:Password"] ?? "", configuration["TestUser:FullName"]);
    }
}

public sealed class Session
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid UserId { get; init; }
    public Guid? TenantId { get; set; }
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset RefreshTokenExpiresOn { get; set; }
    public bool IsRevoked { get; set; }
}

/// <summary>
/// One run of the home page check of a project.
/// </summary>
public sealed record CheckRound(DateTimeOffset At, HealthCheckStatus Status, int? DurationMs, int? HttpStatus, string? Error);

public sealed class IncidentState
{
    public ProjectIncidentDto Dto { get; } = new() { Id = Guid.NewGuid(), Version = 1 };
    public ProjectIncidentKind Kind { get; set; }
    /// <summary>Started by a failed check (and ended by a good one), not posted by a person.</summary>
    public bool IsAutomatic { get; init; }
    public Guid[] ComponentIds { get; set; } = [];
    /// <summary>The title of a post in each language it was written in.</summary>
    public Dictionary<string, string> Titles { get; set; } = [];
    /// <summary>The text of each update of a post in each language it was written in.</summary>
    public Dictionary<ProjectIncidentUpdateDto, Dictionary<string, string>> Texts { get; } = new(ReferenceEqualityComparer.Instance);
}

public sealed class ProjectState
{
    public Guid TenantId { get; init; }
    public ProjectDto Project { get; init; } = new();
    public List<CheckRound> Rounds { get; } = [];
    public List<IncidentState> Incidents { get; } = [];
    public List<ProjectScanDto> Scans { get; } = [];
    public List<ProjectMaintenanceWindowDto> Windows { get; } = [];
    public ProjectSettingsDto Settings { get; set; } = new();
    public ProjectScanSettingsDto ScanSettings { get; set; } = new();
    public ProjectSlaSettingsDto Sla { get; set; } = new();
    public ProjectAlertRouteDto[] AlertRoutes { get; set; } = [];
    public StatusPageSettingsDto StatusPage { get; set; } = new();
    /// <summary>The browsers following the status page ("Get notified"), by their push endpoint, with the language they read it in.</summary>
    public Dictionary<string, (PushNotificationSubscriptionDto Subscription, string? Language)> Followers { get; } = [];
    /// <summary>What posts told the followers (endpoint, title, text in the follower's language): the stand-in pushes nothing.</summary>
    public List<(string Endpoint, string? Title, string? Text)> ToldFollowers { get; } = [];

    public Guid Id => Project.Id;
}

public sealed record PendingConnect(Guid TenantId, string Address, string? Name, string Code, Guid ApprovedBy);

/// <summary>
/// Everything the stand-in server holds, in memory. Callers lock the store while they read or
/// change it, and never while they wait on the network.
/// </summary>
public sealed class FabricStore(IConfiguration configuration)
{
    public TestUser User { get; } = TestUser.From(configuration);
    public List<Session> Sessions { get; } = [];
    public List<(TenantDto Tenant, Guid UserId)> Memberships { get; } = [];
    public Dictionary<Guid, ProjectState> Projects { get; } = [];
    public Dictionary<string, PendingConnect> PendingConnects { get; } = [];
    public Dictionary<(Guid Id, AttachmentKind Kind), (byte[] Content, string ContentType)> Attachments { get; } = [];
    public Dictionary<Guid, bool> NotificationsEnabled { get; } = [];

    /// <summary>
    /// The key pair (P-256, made at start) browsers subscribe to the status pages' pushes with; the public
    /// key is the uncompressed point 0x04||X||Y in URL-safe base64, as the push manager takes it.
    /// </summary>
    public ECDsa PushKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public string PushPublicKey
    {
        get
        {
            var point = PushKey.ExportParameters(false).Q;
            return System.Buffers.Text.Base64Url.EncodeToString([0x04, .. point.X!, .. point.Y!]);
        }
    }

    public bool IsSessionLive(Guid sessionId)
    {
        lock (this) return Sessions.Any(s => s.Id == sessionId && s.IsRevoked is false);
    }

    public TenantDto[] TenantsOf(Guid userId)
    {
        lock (this) return [.. Memberships.Where(m => m.UserId == userId).Select(m => m.Tenant)];
    }

    /// <summary>
    /// The project of the tenant, or ResourceNotFoundException (another tenant's project is not found either).
    /// </summary>
    public ProjectState ProjectOf(Guid tenantId, Guid projectId)
        => Projects.TryGetValue(projectId, out var project) && project.TenantId == tenantId
            ? project
            : throw new ResourceNotFoundException("The project was not found.");
}
