/*
 * Keeps the consent grants and the session, pseudo and user IDs, and counts revocations per
 * feature. BelemetryConsentState changes all of its state under one lock. It raises Changed
 * outside that lock, and only when the grants or the decided flag actually change. While
 * UserTracking is off it clears and refuses pseudo and user IDs. BelemetryRevocations counts
 * revocations per feature bit and cancels the current token on each Revoke. Mark records the
 * summed count for a feature set so that a later Count can be compared against it.
 */
using System.Text.Json;
using System.Threading;

namespace Bit.Belemetry;

/// <summary>
/// Lock-protected consent and observable user state shared by all belemetry observers.
/// </summary>
internal sealed class BelemetryConsentState(BelemetryFeatures initial, bool decided)
{
    private readonly object _lock = new();

    public BelemetryFeatures Granted { get; private set; } = initial;
    public bool IsDecided { get; private set; } = decided;
    public string? SessionId { get; private set; }
    public string? PseudoId { get; private set; }
    public string? UserId { get; private set; }

    public event Action<BelemetryFeatures, BelemetryFeatures>? Changed;

    /// <summary>
    /// None is never granted, and a value with several bits needs all of them granted.
    /// </summary>
    public bool IsGranted(BelemetryFeatures feature) =>
        feature != BelemetryFeatures.None && (Granted & feature) == feature;

    public void Decide(BelemetryFeatures granted) => Update(granted, true);

    public void Update(BelemetryFeatures granted, bool decided)
    {
        BelemetryFeatures previous;
        bool changed;

        lock (_lock)
        {
            previous = Granted;
            // Compares against the old values before they are overwritten, so a change to the
            // decided flag alone also raises Changed.
            changed = previous != granted || IsDecided != decided;
            Granted = granted;
            IsDecided = decided;

            // Never keep or later persist any user ID while User tracking is off.
            if ((granted & BelemetryFeatures.UserTracking) == 0)
            {
                PseudoId = null;
                UserId = null;
            }
        }

        // Handlers receive the previous and new grants and run after the lock is released.
        if (changed) Changed?.Invoke(previous, granted);
    }

    public void SetContext(string? sessionId, string? pseudoId, string? userId)
    {
        lock (_lock)
        {
            // A null session ID keeps the current session, while the pseudo and user IDs are
            // always replaced, even by null.
            if (sessionId is not null) SessionId = sessionId;
            var tracked = (Granted & BelemetryFeatures.UserTracking) != 0;
            PseudoId = tracked ? pseudoId : null;
            UserId = tracked ? userId : null;
        }
    }

    public void SetUser(string? userId) { lock (_lock) UserId = (Granted & BelemetryFeatures.UserTracking) != 0 ? userId : null; }
}

/// <summary>
/// Process-wide per-feature consent generations and post-revocation cancellation.
/// </summary>
internal sealed class BelemetryRevocations
{
    /// <summary>
    /// One counter per bit of the 32-bit feature value.
    /// </summary>
    private readonly int[] _counts = new int[32];
    private CancellationTokenSource _next = new();

    public CancellationToken NextRevoke => Volatile.Read(ref _next).Token;

    public void Revoke(BelemetryFeatures features)
    {
        // bit &= bit - 1 clears the lowest set bit on each pass, so features 0b1010 increments
        // counters 1 and 3.
        for (var bit = (uint)features; bit != 0; bit &= bit - 1)
            Interlocked.Increment(ref _counts[System.Numerics.BitOperations.TrailingZeroCount(bit)]);
        // The fresh source is swapped in before the old one is cancelled. Tokens taken earlier are
        // cancelled, and NextRevoke afterwards gives an uncancelled token.
        Interlocked.Exchange(ref _next, new CancellationTokenSource()).Cancel();
    }

    public BelemetryConsentMark Mark(BelemetryFeatures features) => new(this, features, Count(features));

    public int Count(BelemetryFeatures features)
    {
        var total = 0;
        // Sums the revocation counts of every bit set in features.
        for (var bit = (uint)features; bit != 0; bit &= bit - 1)
            total += Volatile.Read(ref _counts[System.Numerics.BitOperations.TrailingZeroCount(bit)]);
        return total;
    }
}
