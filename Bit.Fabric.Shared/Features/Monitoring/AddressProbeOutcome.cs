/*
 * Outcome of probing an address: a Bit app, something else, or no answer.
 */
namespace Bit.Fabric.Shared.Features.Monitoring;

public enum AddressProbeOutcome
{
    Found,
    NotABitApp,
    NoAnswer,
}
