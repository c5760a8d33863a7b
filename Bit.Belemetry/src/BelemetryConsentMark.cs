namespace Bit.Belemetry;

/// <summary>
/// The revocation count of a set of features taken at one moment. A later revocation of any of
/// those features raises the count, so work started under this mark can tell that consent was
/// withdrawn while it ran.
/// </summary>
internal sealed class BelemetryConsentMark(BelemetryRevocations revocations, BelemetryFeatures features, int count)
{
    public BelemetryFeatures Features { get; } = features;

    public bool IsWithdrawn => revocations.Count(Features) != count;

    /// <summary>
    /// Waits like Task.Delay, but returns early (without throwing) as soon as any feature is
    /// revoked, so a backoff never outlives the consent it was started under.
    /// </summary>
    public async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        if (IsWithdrawn) return;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, revocations.NextRevoke);
        try { await Task.Delay(delay, linked.Token); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
    }
}
