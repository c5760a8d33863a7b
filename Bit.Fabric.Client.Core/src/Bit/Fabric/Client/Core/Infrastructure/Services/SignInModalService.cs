namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Shows the sign-in form over the current page; <see cref="SignIn"/> completes with whether the
/// user signed in.
/// </summary>
public class SignInModalService
{
    private TaskCompletionSource<bool>? pending;

    public bool IsOpen => pending is not null;

    /// <summary>
    /// The address to go to after signing in, if any.
    /// </summary>
    public string? ReturnUrl { get; private set; }

    public event Action? Changed;

    public async Task<bool> SignIn(string? returnUrl = null)
    {
        pending?.TrySetResult(false);
        var current = pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ReturnUrl = returnUrl;
        Changed?.Invoke();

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

    public void Complete(bool signedIn) => pending?.TrySetResult(signedIn);
}
