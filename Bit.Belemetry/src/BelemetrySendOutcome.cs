/*
 * The internal result of sending one request: delivered, rejected, failed, or withdrawn.
 */
namespace Bit.Belemetry;

internal enum BelemetrySendOutcome
{
    Delivered,

    Rejected,

    Failed,

    Withdrawn
}
