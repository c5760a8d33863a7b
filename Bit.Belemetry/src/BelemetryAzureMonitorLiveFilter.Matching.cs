/*
 * Applies a filter's predicate to text or numeric values, comparing them with the comparand that
 * Create stored.
 */
namespace Bit.Belemetry;

internal sealed partial class BelemetryAzureMonitorLiveFilter
{
    /// <summary>
    /// Equal and NotEqual compare ordinally and are case-sensitive, while Contains ignores case.
    /// The default arm covers DoesNotContain, because Create allows only the four textual
    /// predicates on text fields.
    /// </summary>
    private bool CompareText(string value) => _predicate switch
    {
        Predicate.Equal => value == _comparand,
        Predicate.NotEqual => value != _comparand,
        Predicate.Contains => value.Contains(_comparand, StringComparison.OrdinalIgnoreCase),
        _ => !value.Contains(_comparand, StringComparison.OrdinalIgnoreCase),
    };

    /// <summary>
    /// The default arm stands for GreaterThanOrEqual, because Create rejects Contains and
    /// DoesNotContain for duration and code fields.
    /// </summary>
    private bool CompareNumber(double value) => _predicate switch
    {
        Predicate.Equal => value == _number,
        Predicate.NotEqual => value != _number,
        Predicate.LessThan => value < _number,
        Predicate.GreaterThan => value > _number,
        Predicate.LessThanOrEqual => value <= _number,
        _ => value >= _number,
    };
}
