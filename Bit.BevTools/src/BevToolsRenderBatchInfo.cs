/*
 * Holds what is recorded about one render batch: its ids, start tick, render count and timings,
 * diff measurements, triggering event, closed state and the instance ids it rendered.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BevTools;

public sealed class BevToolsRenderBatchInfo
{
    public long Id { get; internal set; }

    // Receipt order, not the renderer's reported id.
    internal long Sequence { get; init; }
    public bool IsTracked { get; internal set; }
    internal int ObservedRenders { get; set; }
    public long EventId { get; set; }

    // Stopwatch tick when the batch began.
    public long StartTicks { get; init; }
    public int Count { get; set; }
    public double TotalMs { get; set; }
    public double? DiffMs { get; set; }
    public int? DiffSize { get; set; }
    public long? TriggerEventId { get; set; }
    public bool Closed { get; set; }
    /// <summary>
    /// A set, so an instance id rendered more than once in the batch is kept only once.
    /// </summary>
    internal HashSet<long> RenderedInstanceIds { get; } = [];
}
