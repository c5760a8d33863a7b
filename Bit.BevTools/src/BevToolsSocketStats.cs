/*
 * Holds settable statistics for one socket: URL and kind, timing values, close details, and
 * message totals split into sent, received, own, per-key messages, render-batch traffic and the
 * largest messages.
 */
namespace Bit.BevTools;

public sealed class BevToolsSocketStats
{
    public int Id { get; set; }
    public string Url { get; set; } = "";
    public string Protocol { get; set; }
    public string Kind { get; set; } = "";
    public double? OpenedAt { get; set; }
    public double ObservedFrom { get; set; }
    public double? ClosedAt { get; set; }
    public int? CloseCode { get; set; }
    public string CloseReason { get; set; }
    /// <summary>
    /// Counts as closed only once ClosedAt has a value; a CloseCode or CloseReason without it still
    /// reads as open.
    /// </summary>
    public bool IsClosed => ClosedAt is not null;
    public BevToolsMessageStat Sent { get; set; } = new();
    public BevToolsMessageStat Received { get; set; } = new();
    public BevToolsMessageStat Own { get; set; } = new();
    public System.Collections.Generic.Dictionary<string, BevToolsMessageStat> Messages { get; set; } = new();
    public BevToolsRenderBatchTraffic RenderBatches { get; set; } = new();
    public System.Collections.Generic.List<BevToolsLargeMessage> Largest { get; set; } = new();
}
