/*
 * Renders a JSON value as an ARIA tree that can be folded open and shut. BuildRenderTree emits the
 * root div and hands the value to Node, which calls itself once per child with the depth raised by
 * one. A scalar becomes one labelled row. An object or array becomes a details element whose
 * summary shows its child count, and which starts open only above DefaultExpandDepth. When Value
 * is null, only the empty root div is rendered.
 */
namespace Bit.BlazorUI;

/// <summary>
/// A JSON value as a tree: objects and arrays fold open below <see cref="DefaultExpandDepth"/>.
/// </summary>
public class BitAiJsonView : BitAiComponentBase
{
    /// <summary>How many levels start expanded.</summary>
    [Parameter] public int DefaultExpandDepth { get; set; } = 2;

    /// <summary>The JSON value to show.</summary>
    [Parameter] public JsonElement? Value { get; set; }

    protected override string RootElementClass => "bit-aijsv";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        builder.AddAttribute(5, "role", "tree");
        builder.AddAttribute(6, "aria-label", ResolveAriaLabel() ?? Strings.JsonRoot);
        builder.AddElementReferenceCapture(7, element => RootElement = element);
        if (Value is { } value)
        {
            // Root call: it has no label, so no key span appears, and depth 0 starts open whenever
            // DefaultExpandDepth is above zero.
            builder.AddContent(8, Node(null, value, 0));
        }
        builder.CloseElement();
    }

    private RenderFragment Node(string? label, JsonElement value, int depth) => builder =>
    {
        var nested = value.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
        if (nested is false)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "bit-aijsv-row");
            builder.AddAttribute(2, "role", "treeitem");
            AddLabel(builder, label);
            builder.OpenElement(4, "span");
            // The kind picks the CSS class, e.g. True gives "bit-aijsv-true" and Number gives
            // "bit-aijsv-number".
            builder.AddAttribute(5, "class", $"bit-aijsv-{value.ValueKind.ToString().ToLowerInvariant()}");
            // Strings are re-serialized so they show quoted with escapes. Other scalars keep their
            // raw JSON text, so 1.50 stays 1.50.
            builder.AddContent(6, value.ValueKind == JsonValueKind.String ? JsonSerializer.Serialize(value.GetString()) : value.GetRawText());
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        var isArray = value.ValueKind == JsonValueKind.Array;
        var count = isArray ? value.GetArrayLength() : value.EnumerateObject().Count();
        builder.OpenElement(10, "details");
        builder.AddAttribute(11, "class", "bit-aijsv-node");
        builder.AddAttribute(12, "role", "treeitem");
        // With the default of 2, depths 0 and 1 start open and depth 2 starts closed.
        builder.AddAttribute(13, "open", depth < DefaultExpandDepth);
        builder.OpenElement(14, "summary");
        AddLabel(builder, label);
        // Three children give "[3]" for an array and "{3}" for an object.
        builder.AddContent(15, isArray ? $"[{count}]" : $"{{{count}}}");
        builder.CloseElement();
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "bit-aijsv-chd");
        builder.AddAttribute(18, "role", "group");
        var index = 0;
        // index++ runs lazily inside the foreach, so array labels are numbered 0, 1, 2 in order.
        foreach (var (childLabel, child) in isArray
                     ? value.EnumerateArray().Select(v => (Strings.JsonArrayItem(index++), v))
                     : value.EnumerateObject().Select(p => (p.Name, p.Value)))
        {
            builder.AddContent(19, Node(childLabel, child, depth + 1));
        }
        builder.CloseElement();
        builder.CloseElement();
    };

    private static void AddLabel(RenderTreeBuilder builder, string? label)
    {
        if (label is null) return;
        // The sequence numbers 30 to 32 are kept apart from the 0 to 19 that Node uses, since both
        // write into the same builder.
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "bit-aijsv-key");
        builder.AddContent(32, label + ": ");
        builder.CloseElement();
    }
}
