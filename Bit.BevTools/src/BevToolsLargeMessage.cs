namespace Bit.BevTools;

/// <summary>Lightweight WebSocket fact. Payloads stay entirely out of the log.</summary>
public sealed class BevToolsLargeMessage
{
    /// <summary>
    /// At is a double, unlike the DateTimeOffset stamps in the other records.
    /// </summary>
    public double At { get; set; }
    public string Direction { get; set; } = "";
    public string Kind { get; set; } = "";
    public long Bytes { get; set; }
}
