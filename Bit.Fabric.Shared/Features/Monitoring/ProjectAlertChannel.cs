/*
 * Ways an alert can reach someone: e-mail, push, SMS, webhook.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum ProjectAlertChannel
{
    Email,
    Push,
    Sms,
    Webhook,
}
