/*
 * Renders a labelled native checkbox that reports its checked state through ValueChanged, with an
 * optional description linked for assistive technology. Clicks are ignored while disabled or
 * read-only.
 */
namespace Bit.BlazorUI;

/// <summary>A labelled checkbox with two-way Value.</summary>
public class BitCheckbox : BitComponentBase
{
    [Parameter] public string? Description { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool Value { get; set; }
    [Parameter] public EventCallback<bool> ValueChanged { get; set; }
    [Parameter] public System.Linq.Expressions.Expression<Func<bool>>? ValueExpression { get; set; }

    protected override string RootElementClass => "bit-chb";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Value ? "bit-chb-chk" : null);

    private async Task HandleOnChange(ChangeEventArgs e)
    {
        if (Disabled || ReadOnly) return;

        // A bool true, or a string that parses as true such as "True", counts as checked. Anything
        // else, including null, counts as unchecked. Value is set locally first, so the box stays
        // consistent even without two-way binding.
        Value = e.Value is true || (e.Value is string s && bool.TryParse(s, out var b) && b);
        await ValueChanged.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "bit-chb-lbl");
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "checkbox");
        builder.AddAttribute(12, "checked", Value);
        builder.AddAttribute(13, "disabled", Disabled);
        builder.AddAttribute(14, "aria-readonly", ReadOnly ? "true" : null);
        // The inline handler cancels the browser's default toggle, so a read-only box never
        // visibly changes.
        builder.AddAttribute(15, "onclick", ReadOnly ? "return false" : null);
        // Points to the description element's id. The attribute is left off when there is no
        // description.
        builder.AddAttribute(16, "aria-describedby", Description.HasValue(true) ? $"{_Id}-desc" : null);
        builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleOnChange));
        builder.CloseElement();
        builder.OpenElement(18, "span");
        builder.AddContent(19, Label);
        builder.CloseElement();
        builder.CloseElement();
        if (Description.HasValue(true))
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "id", $"{_Id}-desc");
            builder.AddAttribute(22, "class", "bit-chb-dsc");
            builder.AddContent(23, Description);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
