/*
 * Wraps one node; Node is required at construction yet stays settable.
 */
namespace Bit.Blow;

public sealed class BlowNodeContext
{
    public required BlowNode Node { get; set; }
}
