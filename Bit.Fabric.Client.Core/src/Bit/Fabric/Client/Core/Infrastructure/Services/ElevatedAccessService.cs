namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Asks the user to confirm who they are before an administrative action. The layout shows the
/// request; <see cref="Show"/> completes with the user's answer.
/// </summary>
public class ElevatedAccessService
{
    private TaskCompletionSource<bool>? pending;

    public bool IsOpen => pending is not null;

    public event Action? Changed;

    public async Task<bool> Show(CancellationToken cancellationToken)
    {
        pending?.TrySetResult(false);
        var current = pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Changed?.Invoke();

        using var registration = cancellationToken.Register(() => current.TrySetResult(false));
        try
        {
            return await current.Task;
        }
        finally
        {
            if (pending == current) pending = null;
            Changed?.Invoke();
        }
    }

    public void Complete(bool confirmed) => pending?.TrySetResult(confirmed);
}
