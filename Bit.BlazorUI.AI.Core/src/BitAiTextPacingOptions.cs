using System.Runtime.CompilerServices;

namespace Bit.BlazorUI;

/// <summary>
/// Controls a DOM-neutral logical timer used to smooth bursty assistant-text arrival.
/// These values are adapter defaults; they do not influence transport deltas,
/// finalized activities, warnings, or durability.
/// </summary>
public sealed record BitAiTextPacingOptions
{
    /// <summary>Validated default pacing policy.</summary>
    public static readonly BitAiTextPacingOptions Default = new();

    /// <summary>
    /// 16 ms is about one frame at 60 Hz.
    /// </summary>
    private readonly TimeSpan _interval = TimeSpan.FromMilliseconds(16);
    private readonly int _minCharsPerTick = 1;
    /// <summary>
    /// At 48 characters per 16 ms tick, a backlog drains at up to about 3000 characters per second.
    /// </summary>
    private readonly int _maxCharsPerTick = 48;

    /// <summary>Logical tick interval between text reveals.</summary>
    public TimeSpan Interval
    {
        get => _interval;
    }

    /// <summary>Replay horizon used to decide whether a buffer is a catch-up backlog.</summary>
    public TimeSpan TargetDrain { get; } = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Lower edge for renderer batches: a non-empty buffer reveals at least this many characters per due tick.
    /// </summary>
    public int MinCharsPerTick
    {
        get => _minCharsPerTick;
    }

    /// <summary>Upper edge for renderer batches while draining a text preload/catch-up backlog.</summary>
    public int MaxCharsPerTick
    {
        get => _maxCharsPerTick;
    }

    internal void Validate()
    {
        // Only the ordering of the two limits is checked; neither value nor Interval is
        // range-checked here.
        if (MinCharsPerTick > MaxCharsPerTick)
            throw new ArgumentOutOfRangeException(nameof(MinCharsPerTick), MinCharsPerTick,
                $"{nameof(MinCharsPerTick)} ({MinCharsPerTick}) must not exceed {nameof(MaxCharsPerTick)} ({MaxCharsPerTick}).");
    }
}
