/*
 * What a status page post is: incident, announcement or notice.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectIncidentKind
{
    Incident,
    Announcement,
    Notice,
}
