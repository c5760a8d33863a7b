/*
 * Kinds of scan; Speed is zero and so the default.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectScanKind
{
    Speed,
    Performance,
    Accessibility,
    BestPractices,
    Seo,
    Security,
    DomainAndCertificate,
    Maintenance,
}
