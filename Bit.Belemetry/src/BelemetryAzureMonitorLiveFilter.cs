/*
 * Turns a stream's filter strings into a filter with a resolved field and a pre-parsed comparand,
 * then tests collected items against it. Create validates the field name against the telemetry
 * type and checks that the predicate suits the field's kind. It stores any number or boolean, so
 * Matches only reads item accessors and compares values. Matches picks the item value from the
 * stored field. MatchesAll joins several filters with AND. Instances are immutable once Create
 * returns.
 */
using System.Globalization;
using Microsoft.Extensions.Options;

namespace Bit.Belemetry;

/// <summary>
/// A single predicate of the Live Events filter grammar, such as <c>ResponseCode GreaterThan 499</c>
/// or <c>Name Contains abc</c>, with the field name and comparand converted once, when the stream
/// is configured, so that the filter runs for every item without parsing strings.
/// </summary>
internal sealed partial class BelemetryAzureMonitorLiveFilter
{
    /// <summary>
    /// Set only by Create, from the '*' field, a custom dimension, or a name that Resolve accepts
    /// for the telemetry type.
    /// </summary>
    private readonly Field _field;
    /// <summary>
    /// Holds the dimension key after the "CustomDimensions." prefix; null for every other field.
    /// </summary>
    private readonly string _dimension;
    private readonly Predicate _predicate;
    /// <summary>
    /// Kept for every field, because text comparisons and the '*' search use it as given.
    /// </summary>
    private readonly string _comparand;
    /// <summary>
    /// Holds milliseconds for Duration, or the code for ResponseCode and ResultCode; 0 otherwise.
    /// </summary>
    private readonly double _number;
    /// <summary>
    /// Holds the parsed comparand for Success; false otherwise.
    /// </summary>
    private readonly bool _boolean;

    /// <summary>
    /// Private, so every filter passes through the checks in Create.
    /// </summary>
    private BelemetryAzureMonitorLiveFilter(Field field, string dimension, Predicate predicate,
        string comparand, double number = 0, bool boolean = false)
    {
        _field = field;
        _dimension = dimension;
        _predicate = predicate;
        _comparand = comparand;
        _number = number;
        _boolean = boolean;
    }

    /// <summary>
    /// Parses one filter of a stream configuration into a filter that a telemetry type can run.
    /// </summary>
    public static BelemetryAzureMonitorLiveFilter Create(BelemetryAzureMonitorLiveTelemetryType type,
        string fieldName, string predicateName, string comparand)
    {
        // A missing field name is rejected before the predicate is looked at.
        if (string.IsNullOrEmpty(fieldName))
        {
            throw new FormatException("A filter must have a field name.");
        }

        // A predicate name that Named cannot resolve yields no value and throws.
        if (BelemetryAzureMonitorLiveConfiguration.Named<Predicate>(predicateName) is not Predicate predicate)
        {
            throw new FormatException($"'{predicateName}' is not a valid predicate.");
        }

        // An empty comparand is rejected for every field, so no filter compares against empty
        // text.
        if (string.IsNullOrEmpty(comparand))
        {
            throw new FormatException($"A filter must have a comparand. FieldName: '{fieldName}' Predicate: '{predicateName}'.");
        }

        // These four predicates are the only ones allowed on text fields and custom dimensions.
        var textual = predicate is Predicate.Equal or Predicate.NotEqual or Predicate.Contains or Predicate.DoesNotContain;

        // '*' searches every field of the item through AnyFieldContains, so only Contains and
        // DoesNotContain fit it.
        if (fieldName == "*")
        {
            if (predicate is not Predicate.Contains and not Predicate.DoesNotContain)
            {
                throw new FormatException($"The predicate '{predicateName}' is not supported for the field name '*'.");
            }

            return new BelemetryAzureMonitorLiveFilter(Field.Any, dimension: null, predicate, comparand);
        }

        // The prefix match is ordinal and case-sensitive. "CustomDimensions.region" gives the
        // dimension "region", and "CustomDimensions." alone gives an empty name and throws.
        if (fieldName.StartsWith("CustomDimensions.", StringComparison.Ordinal))
        {
            var dimension = fieldName["CustomDimensions.".Length..];

            if (dimension.Length == 0)
            {
                throw new FormatException("A custom dimension filter must name the dimension.");
            }

            if (!textual)
            {
                throw new FormatException($"The predicate '{predicateName}' is not supported for the field name '{fieldName}': a custom dimension is text.");
            }

            return new BelemetryAzureMonitorLiveFilter(Field.Dimension, dimension, predicate, comparand);
        }

        // Checked after the dimension prefix, so no metric name reaches Resolve.
        if (fieldName.StartsWith("CustomMetrics.", StringComparison.Ordinal))
        {
            throw new FormatException("Filtering on a custom metric is not supported.");
        }

        // Resolve returns null for unknown names and for names the type lacks, such as "Url" on a
        // Dependency.
        if (Resolve(type, fieldName) is not Field field)
        {
            throw new FormatException($"'{fieldName}' is not a valid field name for the telemetry type {type}.");
        }

        switch (field)
        {
            // A boolean field allows only Equal and NotEqual. The comparand "False" parses to
            // false and is stored in _boolean.
            case Field.Success:
                if (predicate is not (Predicate.Equal or Predicate.NotEqual))
                {
                    throw new FormatException($"The predicate '{predicateName}' is not supported for the field name '{fieldName}'.");
                }
                if (!bool.TryParse(comparand, out var success))
                {
                    throw new FormatException($"The comparand '{comparand}' is not a valid boolean value for the field name '{fieldName}'.");
                }
                return new BelemetryAzureMonitorLiveFilter(field, dimension: null, predicate, comparand, boolean: success);

            // "0.00:00:01.5" becomes 1500 ms in _number, which makes it comparable with the item's
            // TotalMilliseconds.
            case Field.Duration:
                if (predicate is Predicate.Contains or Predicate.DoesNotContain)
                {
                    throw new FormatException($"The predicate '{predicateName}' is not supported for the field name '{fieldName}'.");
                }
                if (!TryParseDuration(comparand, out var duration))
                {
                    throw new FormatException($"The comparand '{comparand}' can't be converted to a duration (d.hh:mm:ss).");
                }
                return new BelemetryAzureMonitorLiveFilter(field, dimension: null, predicate, comparand, number: duration);

            // "499" becomes 499.0, so "GreaterThan 499" matches 500 and above; "5xx" fails to
            // parse and throws.
            case Field.ResponseCode or Field.ResultCode:
                if (predicate is Predicate.Contains or Predicate.DoesNotContain)
                {
                    throw new FormatException($"The predicate '{predicateName}' is not supported for the field name '{fieldName}'.");
                }
                if (!TryParseNumber(comparand, out var code))
                {
                    throw new FormatException($"The comparand '{comparand}' can't be converted to a number.");
                }
                return new BelemetryAzureMonitorLiveFilter(field, dimension: null, predicate, comparand, number: code);

            // The remaining fields are text, so ordering predicates are rejected here.
            default:
                if (!textual)
                {
                    throw new FormatException($"The predicate '{predicateName}' is not supported for the field name '{fieldName}': it is text.");
                }
                return new BelemetryAzureMonitorLiveFilter(field, dimension: null, predicate, comparand);
        }
    }

    /// <summary>
    /// Returns whether an item satisfies every one of the filters, which are joined with <c>AND</c>.
    /// </summary>
    public static bool MatchesAll(BelemetryAzureMonitorLiveFilter[] filters, BelemetryAzureMonitorLiveItem item)
    {
        // Stops at the first filter that fails. An empty array matches every item.
        foreach (var filter in filters)
        {
            if (!filter.Matches(item))
            {
                return false;
            }
        }
        return true;
    }

    public bool Matches(BelemetryAzureMonitorLiveItem item)
    {
        switch (_field)
        {
            case Field.Any:
                // The search result must equal whether the predicate is Contains. For
                // DoesNotContain a hit gives true == false, which is false, and a miss gives true.
                return item.AnyFieldContains(_comparand) == (_predicate == Predicate.Contains);

            case Field.Dimension:
                // An item without the dimension fails every predicate, NotEqual and DoesNotContain
                // included.
                return item.TryGetDimension(_dimension, out var value) && CompareText(value);

            case Field.Success:
                // The equality operators associate left: (Success == _boolean) == (predicate is
                // Equal). With Success true, comparand false and NotEqual, this is false == false,
                // which is true.
                return item.Success == _boolean == (_predicate == Predicate.Equal);

            case Field.Duration:
                // Milliseconds here match the unit that TryParseDuration produces.
                return CompareNumber(item.Duration.TotalMilliseconds);

            case Field.ResponseCode or Field.ResultCode:
                // Requests without a status report 0, so only a dependency lacks a code. That case
                // satisfies NotEqual alone.
                return item.CodeNumber is long code ? CompareNumber(code) : _predicate == Predicate.NotEqual;

            default:
                // The last arm serves ExceptionType, the only resolvable text field not listed
                // above it.
                return CompareText(_field switch
                {
                    Field.Name => item.Name,
                    Field.Url => item.Url,
                    Field.Target => item.Target,
                    Field.Type => item.DependencyType,
                    Field.Data => item.Data,
                    Field.Message => item.Message,
                    Field.ExceptionMessage => item.ExceptionMessage,
                    Field.ExceptionStackTrace => item.StackTrace,
                    _ => item.ExceptionType,
                });
        }
    }

    /// <summary>
    /// Converts a duration, which can be negative, to milliseconds using the format
    /// <c>[-][d.]hh:mm:ss[.fffffff]</c>.
    /// </summary>
    internal static bool TryParseDuration(string value, out double milliseconds)
    {
        // Assigned first, because every early return still needs the out value set.
        milliseconds = 0;

        // "1.02:03:04.5" splits into "1.02", "03" and "04.5"; any other count of colons fails.
        var parts = value.Split(':');

        if (parts.Length != 3)
        {
            return false;
        }

        // "1.02" splits into days 1 and hours 02, while "02" alone is only the hours, leaving the
        // days at 0.
        var days = parts[0].Split('.');

        if (days.Length > 2)
        {
            return false;
        }

        // Stays 0 when the first part has no days.
        double postive = 0;

        if (days.Length == 2 && !TryParseNumber(days[0], out postive))
        {
            return false;
        }

        // days[^1] is the hours whether or not days were given. Each part goes through
        // TryParseNumber, so fractions such as "04.5" are accepted.
        if (!TryParseNumber(days[^1], out var hours) ||
            !TryParseNumber(parts[1], out var minutes) ||
            !TryParseNumber(parts[2], out var seconds))
        {
            return false;
        }

        // For "1.02:03:04.5" this gives 86,400,000 + 7,200,000 + 180,000 + 4,500 = 93,784,500 ms.
        milliseconds = postive * 86_400_000 + hours * 3_600_000 + minutes * 60_000 + seconds * 1_000;
        return true;
    }

    /// <summary>
    /// The invariant number format that the Live Events filter grammar accepts: surrounding white
    /// space, a leading sign, a decimal point and an exponent. Values that are not finite are rejected.
    /// </summary>
    private static bool TryParseNumber(string value, out double number)
    {
        // IsFinite turns away results such as NaN or Infinity that TryParse can accept, so a
        // comparand never compares as NaN.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number);
    }

    /// <summary>
    /// Names match exactly and case-sensitively. "Name" is valid for Request, Dependency and Event,
    /// and "Success" and "Duration" for Request and Dependency. Every other listed name belongs to
    /// a single type, and any unlisted name yields null.
    /// </summary>
    private static Field? Resolve(BelemetryAzureMonitorLiveTelemetryType type, string name)
    {
        return name switch
        {
            "Message" => type == BelemetryAzureMonitorLiveTelemetryType.Trace ? Field.Message : null,

            "Name" => type switch
            {
                BelemetryAzureMonitorLiveTelemetryType.Request => Field.Name,
                BelemetryAzureMonitorLiveTelemetryType.Dependency => Field.Name,
                BelemetryAzureMonitorLiveTelemetryType.Event => Field.Name,
                _ => null,
            },

            "Url" => type == BelemetryAzureMonitorLiveTelemetryType.Request ? Field.Url : null,

            "ResponseCode" => type == BelemetryAzureMonitorLiveTelemetryType.Request ? Field.ResponseCode : null,

            "Success" => type switch
            {
                BelemetryAzureMonitorLiveTelemetryType.Request => Field.Success,
                BelemetryAzureMonitorLiveTelemetryType.Dependency => Field.Success,
                _ => null,
            },

            "Duration" => type switch
            {
                BelemetryAzureMonitorLiveTelemetryType.Request => Field.Duration,
                BelemetryAzureMonitorLiveTelemetryType.Dependency => Field.Duration,
                _ => null,
            },

            "Target" => type == BelemetryAzureMonitorLiveTelemetryType.Dependency ? Field.Target : null,

            "Type" => type == BelemetryAzureMonitorLiveTelemetryType.Dependency ? Field.Type : null,

            "Data" => type == BelemetryAzureMonitorLiveTelemetryType.Dependency ? Field.Data : null,

            "ResultCode" => type == BelemetryAzureMonitorLiveTelemetryType.Dependency ? Field.ResultCode : null,

            "Exception.Message" => type == BelemetryAzureMonitorLiveTelemetryType.Exception ? Field.ExceptionMessage : null,

            "Exception.StackTrace" => type == BelemetryAzureMonitorLiveTelemetryType.Exception ? Field.ExceptionStackTrace : null,

            "Exception.Type" => type == BelemetryAzureMonitorLiveTelemetryType.Exception ? Field.ExceptionType : null,

            _ => null,
        };
    }
}
