/*
 * Defines the fields a live filter can test and the predicates it can apply to them.
 */
namespace Bit.Belemetry;

internal sealed partial class BelemetryAzureMonitorLiveFilter
{
    private enum Field
    {
        Any,
        Dimension,
        Name,
        Url,
        ResponseCode,
        ResultCode,
        Success,
        Duration,
        Target,
        Type,
        Data,
        Message,
        ExceptionMessage,
        ExceptionStackTrace,
        ExceptionType,
    }

    /// <summary>
    /// Create converts a filter's predicate name into one of these values.
    /// </summary>
    internal enum Predicate
    {
        Equal,
        NotEqual,
        LessThan,
        GreaterThan,
        LessThanOrEqual,
        GreaterThanOrEqual,
        Contains,
        DoesNotContain,
    }
}
