using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Infrastructure.Exceptions;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Logs an exception and shows its message as the display kind asks. Known exceptions carry a
/// message meant for the user; any other shows a general one outside development.
/// </summary>
public class ClientExceptionHandlerBase(ILogger<ClientExceptionHandlerBase> logger,
    SnackBarService snackBarService,
    IStringLocalizer<AppStrings> localizer)
{
    public virtual void Handle(Exception exception,
        ExceptionDisplayKind exceptionDisplayKind = ExceptionDisplayKind.Default,
        Dictionary<string, object?>? parameters = null)
    {
        // A cancelled call was stopped on purpose: nothing to report.
        if (exception is OperationCanceledException)
            return;

        using (logger.BeginScope(parameters ?? []))
        {
            logger.LogError(exception, "{Message}", exception.Message);
        }

        if (exceptionDisplayKind is ExceptionDisplayKind.None)
            return;

        var message = exception is KnownException || AppEnvironment.IsDevelopment()
            ? exception.Message
            : localizer["UnknownException"].Value;

        snackBarService.Error(message, persistent: exceptionDisplayKind is ExceptionDisplayKind.Interrupting);
    }
}
