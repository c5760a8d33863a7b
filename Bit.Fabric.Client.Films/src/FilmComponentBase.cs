/*
 * Gives derived components an injected string localizer and a cancellation token that is cancelled
 * when the component is disposed.
 */
using Bit.Fabric.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Films.Components;

public class FilmComponentBase : ComponentBase, IDisposable
{
    [AutoInject] protected IStringLocalizer<AppStrings> Localizer = default!;

    private CancellationTokenSource? cancellationTokenSource = new();

    /// <summary>
    /// Once disposed, this returns an already-cancelled token, so later callers still see
    /// cancellation.
    /// </summary>
    protected CancellationToken CurrentCancellationToken => cancellationTokenSource?.Token ?? new CancellationToken(canceled: true);

    public virtual void Dispose()
    {
        CancellationTokenSource? tokenSource = cancellationTokenSource;
        if (tokenSource is not null)
        {
            // Clearing the field first makes a second Dispose call skip cancelling and disposing
            // again.
            cancellationTokenSource = null;
            tokenSource.Cancel();
            tokenSource.Dispose();
        }

        GC.SuppressFinalize(this);
    }
}
