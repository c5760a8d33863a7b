using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Bit.Bonboarding;

/// <summary>
/// Classifies failures of the calls the service makes into the browser.
/// </summary>
/// <remarks>
/// Every interop call in the package is made on a best-effort basis: the script may not
/// be present, the scene may be gone, or the connection may already have closed. Such
/// failures must be recognised as transient, while a genuine failure of the package's
/// own logic must never be lost among them. The split is decided here, in one place.
/// </remarks>
internal static class BonboardingInteropFailure
{
    /// <summary>
    /// Whether <paramref name="ex"/> is any failure of an interop call that may be
    /// retried or ignored - a disconnected runtime, a script error carried across the
    /// boundary, a disposed object, a cancelled call, or an invalid operation - as
    /// opposed to a fault of the tour's own logic.
    /// </summary>
    public static bool IsTransient(Exception ex) =>
        ex is JSDisconnectedException or JSException or ObjectDisposedException or OperationCanceledException
            or InvalidOperationException;

    /// <summary>
    /// Whether <paramref name="ex"/> is the expected consequence of the tour ending
    /// while an interop call was in flight - a disposed object, a cancelled call, the
    /// connection closing, or interop no longer being available.
    /// </summary>
    public static bool IsExpected(Exception ex) =>
        ex is JSDisconnectedException or ObjectDisposedException or OperationCanceledException ||
        ex is InvalidOperationException &&
        ex.Message.StartsWith("JavaScript interop calls cannot be issued", StringComparison.Ordinal);

    /// <summary>
    /// The level at which a failure of an interop call should be reported: an expected
    /// ending at debug level, anything else as a warning.
    /// </summary>
    public static LogLevel LevelFor(Exception ex) =>
        IsExpected(ex) ? LogLevel.Debug : LogLevel.Warning;
}
