namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Reconnects the hub for as long as the app runs: quickly at first, then every 30 seconds.
/// </summary>
public class SignalRInfiniteRetryPolicy : IRetryPolicy
{
    private static readonly TimeSpan[] delays = [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)];

    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        return retryContext.PreviousRetryCount < delays.Length ? delays[retryContext.PreviousRetryCount] : TimeSpan.FromSeconds(30);
    }
}
