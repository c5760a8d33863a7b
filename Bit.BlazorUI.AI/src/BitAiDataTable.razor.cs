using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// A headed, read-only table rendering a JSON array of row objects as a markup <c>&lt;table&gt;</c>.
/// Only a new <see cref="Rows"/> value re-derives the header and cells. Empty rows render only the
/// header.
/// </summary>
public partial class BitAiDataTable : BitAiComponentBase
{
    /// <summary>Parameters inherited from the parent component (CascadingParameter).</summary>
    [CascadingParameter(Name = "BitParams.BitAiDataTable")] public BitAiDataTableParams? CascadingParameters { get; set; }

    /// <summary>
    /// One content argument: a JSON array of row objects.
    /// Required — copied only when it changes identity.
    /// </summary>
    [Parameter, EditorRequired] public JsonElement Rows { get; set; }

    /// <summary>
    /// Marks Classes as a property whose change resets the class builder, so a new Classes value is
    /// re-registered on the next render.
    /// </summary>
    [ResetClassBuilder] 

    /// <summary>
    /// Custom CSS classes for different parts of the component.
    /// </summary>
    [Parameter] public BitAiDataTableClassStyles? Classes { get; set; }


	/// <summary>
	/// Marks Styles as a property whose change resets the style builder, so a new Styles value is
	/// re-registered on the next render.
	/// </summary>
	[ResetStyleBuilder] 

    /// <summary>
    /// Custom CSS styles for different parts of the component.
    /// </summary>
    [Parameter] public BitAiDataTableClassStyles? Styles { get; set; }

    // Rows is copied into _rows only when a new JSON value arrives. The header is the ordered
    // set of object keys across all rows.
    private readonly List<string> _columns = new();
    /// <summary>
    /// Ordinal membership check kept beside _columns so a key seen again is not re-added; "Id" and
    /// "id" become two columns.
    /// </summary>
    private readonly HashSet<string> _columnNames = new(StringComparer.Ordinal);
    private JsonElement[] _rows = Array.Empty<JsonElement>();

    // The value and value kind the cache was built from.
    private JsonElement _builtFrom;
    /// <summary>
    /// Stored separately because a default JsonElement cannot be compared with Equals; IsBuiltFrom
    /// checks the kind first.
    /// </summary>
    private JsonValueKind _builtKind;

    protected override string RootElementClass => "bit-aidtb";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }
    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        // Rebuild only for a different JSON value, so re-renders with the same Rows skip
        // re-enumerating every row and key.
        if (IsBuiltFrom(Rows) is false)
        {
            _builtFrom = Rows;
            _builtKind = Rows.ValueKind;
            // Cleared before rebuilding, otherwise keys from the previous Rows would leave stale
            // header columns.
            _columns.Clear();
            _columnNames.Clear();

            if (Rows.ValueKind is JsonValueKind.Array)
            {
                // Materialized once so the razor markup can loop rows without re-enumerating the
                // JsonElement on each render.
                _rows = Rows.EnumerateArray().ToArray();

                foreach (var rowElement in _rows)
                {
                    // Non-object rows still count as body rows but add no columns; Cell renders
                    // them as empty cells.
                    if (rowElement.ValueKind is not JsonValueKind.Object) continue;

                    // Ordered-set header: a key discovered in a later row appends at the end
                    // of the column order, appended exactly once.
                    foreach (var property in rowElement.EnumerateObject())
                    {
                        // Add returns false for a known key. Example: rows {a,b} and {b,c} give
                        // columns a, b, c.
                        if (_columnNames.Add(property.Name))
                        {
                            _columns.Add(property.Name);
                        }
                    }
                }
            }
            else
            {
                // Any non-array Rows, including null or undefined, renders a header-only table
                // with no columns and no rows.
                _rows = Array.Empty<JsonElement>();
            }
        }

        base.OnParametersSet();
    }

    // A default JsonElement has ValueKind == Undefined, so two undefined values count as the same.
    private bool IsBuiltFrom(JsonElement rows)
    {
        // A kind change always triggers a rebuild, such as array to null.
        if (rows.ValueKind != _builtKind) return false;
        if (_builtKind is JsonValueKind.Undefined) return true;
        return rows.Equals(_builtFrom);
    }

    // Rendered as text: strings as-is; null, undefined and a column missing from a given row as
    // empty cells; numbers, booleans and nested objects or arrays via their raw JSON text.
    private static string Cell(JsonElement row, string column)
    {
        // Guards TryGetProperty, which throws for elements that are not objects.
        if (row.ValueKind != JsonValueKind.Object) return string.Empty;
        if (row.TryGetProperty(column, out var value) is false) return string.Empty;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
            JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => value.GetRawText(), // number or nested array/object
        };
    }
}
