using System.Diagnostics;

namespace Bit.Belemetry;

/// <summary>Keeps the export traffic, its failures and their retries out of the telemetry they carry.</summary>
internal static class BelemetrySuppression
{
    // A counter rather than a flag, so exports can nest (a retried batch exports again). It travels with the
    // logical flow of execution: an export that makes progress after await is still this export's work.
    readonly static AsyncLocal<int> _depth = new();

    /// <summary>Whether the current flow of execution is exporting telemetry rather than producing it.</summary>
    public static bool IsActive => _depth.Value > 0;

    /// <summary>Starts a suppressed scope. Dispose it to end.</summary>
    public static Scope Begin()
    {
        // Counted before Activity.Current is cleared, so IsActive already holds inside the export.
        _depth.Value++;
        // The export runs under no current activity; disposing the scope restores the one it replaced.
        var previous = Activity.Current;
        Activity.Current = null;
        return new Scope(previous);
    }

    public readonly struct Scope(Activity? previous) : IDisposable
    {
        public void Dispose()
        {
            // The guard keeps a repeated Dispose from driving the depth below zero.
            if (_depth.Value > 0)
            {
                _depth.Value--;
            }
            Activity.Current = previous;
        }
    }
}
