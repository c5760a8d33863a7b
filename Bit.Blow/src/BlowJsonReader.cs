using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bit.Blow;

/// <summary>
/// Common machinery of the imports that read a flow-editor document. Values of the wrong type are
/// reported and ignored; a missing required property leaves the element out and is reported;
/// <b>unknown</b> properties are reported and otherwise ignored. Data that does not fit its reader is
/// kept as JSON instead of being discarded.
/// </summary>
internal abstract class BlowJsonReader
{
    /// <summary>
    /// Collected across every read of this instance; nothing here clears the list, so each load
    /// needs its own reader.
    /// </summary>
    protected readonly List<BlowImportIssue> _issues;
    protected readonly BlowImportLimits _limits;

    protected BlowJsonReader(BlowImportLimits limits)
    {
        _issues = new();
        _limits = limits;
    }

    /// <summary>
    /// Adding an issue never throws or stops reading, so one bad value cannot end the load.
    /// </summary>
    protected void Issue(string code, BlowValidationSeverity severity, string path, string message) =>
        _issues.Add(new(code, severity, path, message));

    protected void Error(string code, string path, string message)
        => Issue(code, BlowValidationSeverity.Error, path, message);

    // The path options of an edge.
    protected BlowEdgePathOptions? PathOptions(JsonElement e, string path)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            // Returns null after the error, so the caller drops the whole options object rather
            // than using a half-read one.
            return Invalid<BlowEdgePathOptions?>(path, "\"pathOptions\" has to be an object.");
        }

        var pathOptions = new BlowEdgePathOptions();
        foreach (var prop in e.EnumerateObject())
        {
            // Each member path extends its parent with a dot, e.g. "edges[2].pathOptions" + "." +
            // "offset".
            var member = path + "." + prop.Name;
            switch (prop.Name)
            {
                case "curvature":
                    // A wrong-typed value is reported by Number and stored as null, so the other
                    // options still load.
                    pathOptions.Curvature = Number(prop.Value, member);
                    break;
                case "borderRadius":
                    pathOptions.BorderRadius = Number(prop.Value, member);
                    break;
                case "offset":
                    pathOptions.Offset = Number(prop.Value, member);
                    break;
                case "stepPosition":
                    pathOptions.StepPosition = Number(prop.Value, member);
                    break;
                case "loopRadius":
                    pathOptions.LoopRadius = Number(prop.Value, member);
                    break;
                default:
                    Unknown(member);
                    break;
            }
        }

        return pathOptions;
    }

    // A viewport with defaults for every missing part.
    protected BlowViewport? Viewport(JsonElement e, string path)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            return Invalid<BlowViewport?>(path, "\"viewport\" has to be an object.");
        }

        // A missing property takes its default, but a present one that is not a finite number
        // nulls the whole viewport.
        var x = e.TryGetProperty("x", out var xv) ? Number(xv, path + ".x") : 0;
        var y = e.TryGetProperty("y", out var yv) ? Number(yv, path + ".y") : 0;
        var zoom = e.TryGetProperty("zoom", out var zv) ? Number(zv, path + ".zoom") : 1;
        if (x is null || y is null || zoom is null)
        {
            return null;
        }
        // Zero is refused along with negatives; a zoom of 0 would collapse every coordinate onto
        // one point.
        if (zoom <= 0)
        {
            return Invalid<BlowViewport?>(path + ".zoom", "The zoom has to be greater than zero.");
        }
        return new(x.Value, y.Value, zoom.Value);
    }

    // Data without a determinable type is kept as JSON, as is data that does not fit the reader. It is
    // therefore never discarded.
    protected object? Data(JsonElement value, string path, Func<JsonElement, object>? reader)
    {
        // An absent property yields null without any issue, unlike a present value of the wrong
        // type.
        if (value.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }
        if (reader is null)
        {
            // Clone keeps the value usable after the parsed document that owns it is disposed.
            return value.Clone();
        }
        try
        {
            return reader(value);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or FormatException)
        {
            Issue("data-not-read", BlowValidationSeverity.Warning, path,
                "The data could not be read into its mapped type and was kept as JSON: " + ex.Message);
            // Logged as a warning, not an error, because the data survives unchanged as JSON.
            return value.Clone();
        }
    }

    // A required string; when it is missing, the element is left out.
    protected string? RequiredString(JsonElement e, string name, string path)
    {
        // A present value of another type counts as missing here, so it gets one
        // "missing-property" error instead of "invalid-value".
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
        {
            Error("missing-property", path, $"It has no \"{name}\" string, so it was left out.");
            return null;
        }
        var value = String(v, path + "." + name);
        // String returns null for an over-long value after its own error, so such a value also
        // gets this second error.
        if (string.IsNullOrEmpty(value))
        {
            Error("missing-property", path + "." + name, $"\"{name}\" cannot be empty, so the element was left out.");
            return null;
        }
        return value;
    }

    // Null when the value is not a string at all.
    protected string? String(JsonElement value, string path)
    {
        if (value.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            return Invalid<string?>(path, "Expected a string.");
        }
        var text = value.GetString()!;
        // Length counts UTF-16 code units, so a character outside the basic plane uses two of the
        // limit.
        if (text.Length > _limits.MaxStringLength)
        {
            Error("string-too-long", path, $"The string is {text.Length} characters long; at most {_limits.MaxStringLength} are read.");
            return null;
        }
        return text;
    }

    // Null when the value is no boolean.
    protected bool? Bool(JsonElement value, string path)
    {
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => Invalid<bool?>(path, "Expected true or false."),
        };
    }

    // Null when the value is not a number.
    protected double? Number(JsonElement value, string path)
    {
        // TryGetDouble can yield infinity for a huge literal such as 1e400, which the finiteness
        // check then refuses.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number))
        {
            return Invalid<double?>(path, "Expected a finite number.");
        }
        return number;
    }

    // A size has to be non negative; the decision over 0 / missing is left to the caller.
    protected double? Size(JsonElement value, string path)
    {
        if (value.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }
        var number = Number(value, path);
        // A null number compares false here, so a non-number is reported once by Number and not
        // again.
        if (number < 0)
        {
            return Invalid<double?>(path, "A size cannot be negative.");
        }
        return number;
    }

    // Null when the value is not a number or no whole one.
    protected int? Int(JsonElement value, string path)
    {
        if (value.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }
        // Fractional values and values outside the Int32 range both fail TryGetInt32, e.g. 2.5 or
        // 3000000000.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var integer))
        {
            return Invalid<int?>(path, "Expected a whole number.");
        }
        return integer;
    }

    // A { "x", "y" } point.
    protected BlowXYPosition? Point(JsonElement e, string path)
    {
        // Both coordinates are required, unlike the viewport, which supplies defaults.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("x", out var x) || !e.TryGetProperty("y", out var y))
        {
            return Invalid<BlowXYPosition?>(path, "Expected an object with \"x\" and \"y\".");
        }
        var px = Number(x, path + ".x"); if (px is null) { return null; }
        var py = Number(y, path + ".y"); if (py is null) { return null; }
        return new(px.Value, py.Value);
    }

    // A { "x", "y", "width", "height" } rectangle.
    protected BlowRect? Rect(JsonElement e, string path)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            return Invalid<BlowRect?>(path, "Expected an object with \"x\", \"y\", \"width\" and \"height\".");
        }
        double? num(string name)
        {
            if (!e.TryGetProperty(name, out var v))
            {
                return Invalid<double?>(path + "." + name, "Missing.");
            }
            return Number(v, path + "." + name);
        }
        // All four are read before checking, so every bad member is reported rather than only the
        // first.
        var x = num("x"); var y = num("y"); var width = num("width"); var height = num("height");
        if (x is null || y is null || width is null || height is null)
        {
            return null;
        }
        // A zero width or height is accepted; only negative sizes are refused.
        if (width < 0 || height < 0)
        {
            return Invalid<BlowRect?>(path, "A rectangle cannot have a negative size.");
        }
        return new(x.Value, y.Value, width.Value, height.Value);
    }

    // A handle position, matched case-insensitively.
    protected BlowPosition? Position(JsonElement value, string path)
    {
        // A non-string yields null from Lower and so falls to the invalid case with an error.
        return (Lower(value)) switch
        {
            "left" => BlowPosition.Left,
            "top" => BlowPosition.Top,
            "right" => BlowPosition.Right,
            "bottom" => BlowPosition.Bottom,
            _ => Invalid<BlowPosition?>(path, "Expected \"left\", \"top\", \"right\" or \"bottom\"."),
        };
    }

    // A handle type.
    protected BlowHandleType? HandleType(JsonElement value, string path)
    {
        return (Lower(value)) switch
        {
            "source" => BlowHandleType.Source,
            "target" => BlowHandleType.Target,
            _ => Invalid<BlowHandleType?>(path, "Expected \"source\" or \"target\"."),
        };
    }

    // An edge type (see BlowEdgeType). Matched case-insensitively; "default" is read as the bezier edge.
    protected BlowEdgeType? EdgeType(JsonElement value, string path)
    {
        // "default" and "bezier" give the same value, so the original spelling is not kept.
        return (Lower(value)) switch
        {
            "bezier" or "default" => BlowEdgeType.Bezier,
            "straight" => BlowEdgeType.Straight,
            "step" => BlowEdgeType.Step,
            "smoothstep" => BlowEdgeType.SmoothStep,
            "simplebezier" => BlowEdgeType.SimpleBezier,
            "routed" => BlowEdgeType.Routed,
            _ => Invalid<BlowEdgeType?>(path, "Expected \"bezier\", \"straight\", \"step\", \"smoothstep\", \"simplebezier\" or \"routed\"."),
        };
    }

    // An arrowhead style.
    protected BlowMarkerType? MarkerType(JsonElement value, string path)
    {
        return (Lower(value)) switch
        {
            "arrow" => BlowMarkerType.Arrow,
            "arrowclosed" => BlowMarkerType.ArrowClosed,
            _ => Invalid<BlowMarkerType?>(path, "Expected \"arrow\" or \"arrowclosed\"."),
        };
    }

    // The lower case value of a string; null when it is not one.
    protected static string? Lower(JsonElement value)
    {
        // ToLowerInvariant keeps matching independent of the current culture.
        return value.ValueKind == JsonValueKind.String ? value.GetString()!.ToLowerInvariant() : null;
    }

    protected T Invalid<T>(string path, string message)
    {
        Error("invalid-value", path, message + " The value was ignored.");
        // For a nullable T this is null, which callers treat as "ignored".
        return default!;
    }

    protected void Unknown(string path)
        => Issue("unknown-property", BlowValidationSeverity.Info, path, "Unknown property, ignored.");

    // A copy of a JSON value as node in its own tree, so that data kept as JSON is not tied to the
    // document it was read from.
    protected JsonNode? Detach(JsonElement value)
        => JsonNode.Parse(value.GetRawText(), documentOptions: new() { MaxDepth = _limits.MaxDepth + 1 });
}
