/*
 * Plain settable counters for render batch traffic, with totals and maxima for size and apply
 * time.
 */
namespace Bit.BevTools;

public sealed class BevToolsRenderBatchTraffic
{
    public int Count { get; set; }

    public long Bytes { get; set; }

    public long MaxBytes { get; set; }

    public double ApplyMs { get; set; }

    public double MaxApplyMs { get; set; }

    public int Pending { get; set; }

    public int BevTools { get; set; }
}
