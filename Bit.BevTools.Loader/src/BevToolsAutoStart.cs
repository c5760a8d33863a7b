namespace Bit.BevTools;

/// <summary>
/// Makes BevTools run on its own.
/// </summary>
[Flags]
public enum BevToolsAutoStart
{
    /// <summary>
    /// Nothing runs on its own.
    /// </summary>
    None = 0,

    /// <summary>
    /// Starts the logs connection on its own at startup.
    /// </summary>
    Logs = 1 << 0,
}
