/*
 * Chat formats in which a webhook alert can be sent.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectWebhookFormat
{
    Slack,
    Teams,
    Discord,
}
