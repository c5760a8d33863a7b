/*
 * Problems an alert setup can report, such as a missing target.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectAlertProblem
{
    MissingTarget,
    MissingEmail,
    MissingPhoneNumber,
    InvalidWebhook,
    WebhookRejected,
}
