namespace Bit.BevTools;

/// <summary>Bytes moved per kind of message during a capture: count, total, and the largest single message.</summary>
public sealed class BevToolsMessageStat
{
    public int Count { get; set; }

    /// <summary>
    /// Sum of all message sizes; Bytes divided by Count gives the mean, undefined when Count is 0.
    /// </summary>
    public long Bytes { get; set; }

    public long MaxBytes { get; set; }
}
